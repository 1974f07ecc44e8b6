/*
 * Holds the main window's bindable state. Each setter stores its backing field and announces the
 * change, along with any computed properties that depend on it, so the view refreshes.
 * ControllerIp rejects writes while connected. IsConnected announces every property that depends
 * on the connection. The constructor creates the ping watchdog timer and takes a starting IP from
 * a /ip= command line argument.
 */
using Belbeno.SincomD.Util;
using System;
using Caliburn.Micro;
using static Belbeno.SincomD.Util.IpUtil;

namespace Belbeno.SincomD.Config.ViewModels
{
    public partial class MainWindowViewModel
    {
        // Properties

        // General

        public string ControllerIp
        {
            get => _controllerIp;
            set
            {
                // While connected the write is silently dropped, so the open socket always matches
                // the shown address.
                if (IsConnected)
                {
                    // Нельзя менять, пока соединение установлено
                    return;
                }

                _controllerIp = value;
                NotifyOfPropertyChange(() => ControllerIp);
                // ControllerHttp and ControllerWs are built from the IP, and CanButtonConnect
                // depends on whether the new value passes the IP check, so all three must be
                // announced again.
                NotifyOfPropertyChange(() => ControllerHttp);
                NotifyOfPropertyChange(() => ControllerWs);
                NotifyOfPropertyChange(() => CanButtonConnect);
            }
        }

        public string ControllerName
        {
            get => _controllerName;
            set
            {
                _controllerName = value;
                NotifyOfPropertyChange(() => ControllerName);
            }
        }

        public string ControllerState
        {
            get => _controllerState;
            set
            {
                _controllerState = value;
                NotifyOfPropertyChange(() => ControllerState);
            }
        }

        public string ControllerFirmwareVersion
        {
            get => _controllerFirmwareVersion;
            set
            {
                _controllerFirmwareVersion = value;
                NotifyOfPropertyChange(() => ControllerFirmwareVersion);
            }
        }

        public string ControllerSerial
        {
            get => _controllerSerial;
            set
            {
                _controllerSerial = value;
                NotifyOfPropertyChange(() => ControllerSerial);
            }
        }

        public string CustomQuery
        {
            get => _customQuery;
            set
            {
                _customQuery = value;
                NotifyOfPropertyChange(() => CustomQuery);
            }
        }

        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                _isConnected = value;
                // IsConnected itself is not announced here; only the four properties computed from
                // it are.
                NotifyOfPropertyChange(() => CanButtonConnect);
                NotifyOfPropertyChange(() => ButtonConnectText);
                NotifyOfPropertyChange(() => ControllerInfoIsVisible);
                NotifyOfPropertyChange(() => ControllerActionsIsVisible);
            }
        }

        public bool IsActionPerformed
        {
            get => _isActionPerformed;
            set
            {
                _isActionPerformed = value;
                // Only OverlayIsVisible is announced; IsActionPerformed itself is not.
                NotifyOfPropertyChange(() => OverlayIsVisible);
            }
        }

        public string OverlayCaption
        {
            get => _overlayCaption;
            set
            {
                _overlayCaption = value;
                NotifyOfPropertyChange(() => OverlayCaption);
            }
        }

        // Computed

        public bool ControllerInfoIsVisible => IsConnected;

        public bool ControllerActionsIsVisible => IsConnected;

        public bool OverlayIsVisible => IsActionPerformed;

        /// <summary>
        /// While connected, the button acts as disconnect and stays enabled. Otherwise it is
        /// enabled only when ControllerIp passes IsIpAddrWithPortValid.
        /// </summary>
        public bool CanButtonConnect => IsConnected || IsIpAddrWithPortValid(ControllerIp);

        public string ButtonConnectText => IsConnected ? "Отсоединиться" : "Соединиться";


        // Query History

        public string Log
        {
            get => _log;
            set
            {
                _log = value;
                NotifyOfPropertyChange(() => Log);
            }
        }

        public bool IsLogEnabled
        {
            get => _isLogEnabled;
            set
            {
                _isLogEnabled = value;
                NotifyOfPropertyChange(() => IsLogEnabled);
            }
        }
        
        public MainWindowViewModel()
        {
            // The timer is started only after a valid version reply, and each ping from the
            // controller restarts it. A full interval with no ping leads to a disconnect in
            // PingTimerTick.
            _pingTimer = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromSeconds(PingTimerIntervalSeconds) };
            _pingTimer.Tick += PingTimerTick;

            foreach (var arg in Environment.GetCommandLineArgs())
            {
                // Split('=')[1] keeps only the text between the first and second '='; for example,
                // /ip=a=b gives a. With several /ip= arguments the last one wins. IsConnected is
                // still false here, so the setter accepts the value.
                if (arg.StartsWith("/ip="))
                {
                    ControllerIp = arg.Split('=')[1];
                }
            }
        }
    }
}
