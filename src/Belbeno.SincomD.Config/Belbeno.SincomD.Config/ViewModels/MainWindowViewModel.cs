/*
 * Runs a WebSocket session with the controller and the file transfers over it. Button handlers
 * show the overlay through StartNetworkAction and send a command. Replies arrive in
 * OnWebSocketMessage, which picks a step by the first character, moves to the next step and
 * finally hides the overlay through StopNetworkAction. Connecting sends 'v', and only a valid
 * version reply marks the session connected and starts the ping watchdog. An upload is a chain:
 * numbered 'W' chunks, each sent after the previous one is acknowledged, then 'U' to unpack, then
 * 'P' plus the file type letter to process it.
 */
using Belbeno.SincomD.Util;
using Caliburn.Micro;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WebSocketSharp;
using ErrorEventArgs = WebSocketSharp.ErrorEventArgs;
using static Belbeno.SincomD.Util.IpUtil;
using static Belbeno.SincomD.Util.FileUtil;

namespace Belbeno.SincomD.Config.ViewModels
{
    public partial class MainWindowViewModel : PropertyChangedBase
    {
        /// <summary>
        /// The enum values are characters: a FileType letter is appended to the 'P' command, and a
        /// LogType character marks the direction of a log line.
        /// </summary>
        private enum FileType { None = '-', Config = 'C', Firmware = 'P', Boot = 'B' }
        private enum LogType { None = ' ', FromController = '<', ToController = '>' }
        /// <summary>
        /// Payload bytes per 'W' chunk. Every chunk message has this size plus a 6-byte header,
        /// including the last one.
        /// </summary>
        private const int FileChunkSize = 768;
        // ping/pong
        private const int PingTimerIntervalSeconds = 240;
        private WebSocketSharp.WebSocket _ws;
        private System.Windows.Threading.DispatcherTimer _pingTimer;
        // прогрессбар
        private FileType _currentFileType;
        /// <summary>
        /// Bytes of the file being uploaded. The chunk index and count below walk through it and
        /// are advanced by 'W' replies.
        /// </summary>
        private Byte[] _currentFileBytes;
        private int _currentFileChunkIndex;
        private int _currentFileChunkCount;
        // данные
        private bool _isConnected;
        private bool _isActionPerformed;
        private string _controllerIp;
        private string _controllerName;
        private string _controllerFirmwareVersion;
        private string _controllerSerial;
        private string _controllerState;
        private string _customQuery;
        private string _overlayCaption;
        private bool _isLogEnabled;
        private string _log;

        // Actions

        // на вход - controllerIp, на выход - IsConnected, Controller*, ControllerState, Log
        public void OnWebSocketOpen(object sender, EventArgs eventArgs)
        {
            // Hides the overlay opened by Connect but leaves ControllerState alone; the session
            // counts as connected only after the 'v' reply parses.
            StopNetworkAction();

            AddToLog("Соединение установлено, запрашиваю данные о контроллере");

            SendToController("v");
        }

        // на вход - http response, на выход - Controller*, ControllerState, IsConnected
        public void OnWebSocketMessage(object sender, MessageEventArgs eventArgs)
        {
            // EmitOnPing, set in Connect, routes pings here. Stopping and starting the timer
            // resets the 240-second watchdog.
            if (eventArgs.IsPing)
            {
                _pingTimer?.Stop();
                _pingTimer?.Start();
                AddToLog("Ping-pong", LogType.FromController);
                return;
            }

            string response = eventArgs.Data;
            // Blank text is skipped before response[0] is read, which would throw on an empty
            // string.
            if (String.IsNullOrWhiteSpace(response))
            {
                return;
            }

            // The first character selects the reply type. The whole reply is logged, subject to
            // the 4096-character cap in AddToLog.
            char command = response[0];
            AddToLog(response, LogType.FromController);

            switch (command)
            {
                // A parse or validation failure is reported through OnDisconnected, with the
                // exception message as the state text.
                case 'v':
                    // Remote <- { v:erID TXT,Version TXT } <- Client
                    response = StringUtil.RemoveFirstChar(response);

                    try
                    {
                        ParseControllerVersion(response);
                        OnConnected();
                    }
                    catch (Exception e)
                    {
                        OnDisconnected(e.Message);
                    }

                    break;
                // 'W' acknowledges one chunk. For example, a 2000-byte file has ceil(2000/768) = 3
                // chunks; the acks move the index to 1, 2 and then 3, and the third ack moves on
                // to 'U'.
                case 'W':
                    // OnInfoTransferred
                    _currentFileChunkIndex++;
                    if (_currentFileChunkIndex < _currentFileChunkCount)
                    {
                        SendCurrentFileChunk();
                    }
                    else
                    {
                        // Send to remote U
                        _currentFileBytes = null;
                        // Every chunk has been acknowledged, so the buffer has just been released
                        // and the controller is asked to unpack what it received.
                        SendCurrentFileUnpack();
                    }

                    break;
                case 'U':
                    // OnInfoUnpacked
                    response = StringUtil.RemoveFirstChar(response);
                    // Any reply to 'U' other than exactly "OK" is an error. The overlay closes and
                    // the chain stops, with _currentFileType still set.
                    if (response != "OK")
                    {
                        StopNetworkAction();
                        MessageBox.Show("Ошибка при чтении файла на контроллере: " + response);
                        AddToLog("Ошибка при чтении файла на контроллере: " + response);
                    }
                    else
                    {
                        SendCurrentFileProgram();
                    }
                    break;
                // 'P' ends the chain: the file type goes back to None and the overlay is hidden.
                case 'P':
                    // OnInfoProcessed
                    
                    // Remote <- { P } <- Client
                    _currentFileType = FileType.None;
                    StopNetworkAction();
                    MessageBox.Show("Файл обработан контроллером");
                    AddToLog("Файл обработан контроллером");
                    break;
                // A reply starting with '{' is the configuration requested by 'G'. The whole text,
                // brace included, goes to the save dialog, and the overlay closes whether or not
                // the user saves.
                case '{':
                    // OnInfoConfigRequested
                    
                    // Remote <- { JCFG } <- Client
                    SaveConfigToFile(response);
                    StopNetworkAction();
                    break;
            }
        }

        // на вход - IsConnected
        public void OnWebSocketError(object sender, ErrorEventArgs eventArgs)
        {
            // _ws is set whenever this runs, because the handlers are attached in Connect only
            // after the socket is created.
            if (_ws.IsAlive)
            {
                _ws.Close();
            }

            OnDisconnected("Ошибка соединения: " + eventArgs.Message);
        }
        
        public void OnWebSocketClose(object sender, CloseEventArgs eventArgs)
        {
            // Only the graceful close code from IpUtil counts as a requested close; any other code
            // is shown with its reason.
            if (eventArgs.Code == IpUtil.WebsocketClosedGracefully)
            {
                OnDisconnected("Соединение закрыто");
                AddToLog("Соединение закрыто по запросу");
            }
            else
            {
                OnDisconnected($"Соединение закрыто из-за ошибки {eventArgs.Code}: {eventArgs.Reason}");
                AddToLog($"Соединение закрыто из-за ошибки {eventArgs.Code}: {eventArgs.Reason}");
            }
        }

        public void ButtonConnect()
        {
            if (IsConnected)
            {
                Disconnect();
            }
            else
            {
                Connect();
            }
        }

        public void ButtonGetConfig()
        {
            if (!IsConnected)
            {
                return;
            }

            // The overlay stays up until the '{' reply is handled in OnWebSocketMessage.
            StartNetworkAction();

            // Remote <- { G } <- Client
            // OnInfoConfigReceived - открываем лоадер, куда пишем конфигурацию
            SendToController("G");
        }

        public void ButtonSendConfig()
        {
            if (!IsConnected)
            {
                return;
            }

            string fileName = GetLoadFileDialogName(null);

            if (fileName == null)
            {
                return;
            }

            // The configuration is compressed into _currentFileBytes, unlike firmware and boot
            // files, which are read as they are.
            CompressFileToBytes(fileName, ref _currentFileBytes);
            PrepareAndStartSendingFile(FileType.Config);
        }

        public void ButtonSendFirmware()
        {
            if (!IsConnected)
            {
                return;
            }


            string fileName = GetLoadFileDialogName(FilterFileFirmwareGzip);

            if (fileName == null)
            {
                return;
            }

            _currentFileBytes = File.ReadAllBytes(fileName);
            PrepareAndStartSendingFile(FileType.Firmware);
        }

        public void ButtonSendBoot()
        {
            if (!IsConnected)
            {
                return;
            }

            string fileName = GetLoadFileDialogName(FilterFileBootGzip);

            if (fileName == null)
            {
                return;
            }

            _currentFileBytes = File.ReadAllBytes(fileName);
            PrepareAndStartSendingFile(FileType.Boot);
        }

        public void ButtonSendCustomQuery()
        {
            if (!IsConnected)
            {
                return;
            }

            // CustomQuery is sent unchanged, and its reply goes through the same first-character
            // handling as any other reply.
            SendToController(CustomQuery);
        }

        public void ButtonClearLog()
        {
            ClearLog();
        }

        public void ButtonSaveLogToFile()
        {
            SaveToFileDialog(Log, FilterFileText);
        }

        // Inner actions

        private void Connect()
        {
            // An invalid address is reported in ControllerState without touching the socket, the
            // log or the overlay.
            if (!IsIpAddrWithPortValid(ControllerIp))
            {
                ControllerState = "Указан некорректный IP-адрес";
                return;
            }
            // Подключаемся

            // Remote <- { v } <- Client
            // OnInfoVersionReceived - получаем имя, серийный номер и версию

            ClearLog();
            StartNetworkAction();
            ControllerState = "Идет соединение, ожидайте...";

            // A new socket is created on each connect, with its address built from the validated
            // IP.
            _ws = new WebSocketSharp.WebSocket(ControllerWs);
            _ws.OnOpen += OnWebSocketOpen;
            _ws.OnMessage += OnWebSocketMessage;
            _ws.OnError += OnWebSocketError;
            _ws.OnClose += OnWebSocketClose;
            // Without this flag pings would not reach OnWebSocketMessage, and the watchdog would
            // never be reset.
            _ws.EmitOnPing = true;
            // ConnectAsync returns at once. Success continues in OnWebSocketOpen, and failure in
            // OnWebSocketError or OnWebSocketClose.
            _ws.ConnectAsync();
            AddToLog("Открываю соединение");
        }

        /// <summary>
        /// Fires only after 240 s without a ping, since each ping restarts the timer. If the
        /// session has already ended, it just stops the timer.
        /// </summary>
        private void PingTimerTick(object sender, EventArgs eventArgs)
        {
            if (!IsConnected)
            {
                _pingTimer?.Stop();
                return;
            }

            AddToLog("Не получен Ping от контроллера");
            Disconnect();
        }

        private void Disconnect()
        {
            // IsConnected goes false at once, before the socket closes, so ControllerIp becomes
            // editable. The overlay stays until OnWebSocketClose calls OnDisconnected.
            StartNetworkAction();
            IsConnected = false;
            ControllerState = "Закрытие соединения, ожидайте...";

            _ws.CloseAsync();
            AddToLog("Закрываю соединение");
            _pingTimer?.Stop();
        }

        private void OnConnected()
        {
            IsConnected = true;
            ControllerState = $"Соединение с {ControllerIp} установлено";
            // The watchdog starts here, after a valid version reply.
            _pingTimer?.Start();
        }

        private void OnDisconnected(string message = null)
        {
            IsConnected = false;
            // A given message becomes ControllerState; with null the previous state text stays.
            StopNetworkAction(message);
        }

        private void SendToController(string query, bool logging = true)
        {
            // SendAsync gets no completion callback, so this returns before the frame is sent and
            // does not report send results.
            _ws.SendAsync(query, null);
            if (logging)
            {
                AddToLog(query, LogType.ToController);
            }
        }

        private void SendToController(Byte[] query, bool logging = true)
        {
            // Sent as a binary frame and, when asked, logged as if it were UTF-8 text.
            _ws.SendAsync(query, null);
            if (logging)
            {
                AddToLog(Encoding.UTF8.GetString(query), LogType.ToController);
            }
        }

        private void PrepareAndStartSendingFile(FileType type)
        {
            _currentFileChunkIndex = 0;
            // For example, 1536 bytes gives exactly 2 chunks and 1537 gives 3. An empty file gives
            // 0, yet one chunk with index 0 is still sent below, and its ack goes straight to 'U'.
            _currentFileChunkCount = (int)Math.Ceiling(_currentFileBytes.Length / (double)FileChunkSize);
            _currentFileType = type;
            SendCurrentFileChunk();
        }

        private void SendCurrentFileChunk()
        {
            StartNetworkAction($"Отправка файла, шаг {_currentFileChunkIndex + 1} из {_currentFileChunkCount}...");
            AddToLog($"Отправка файла, шаг {_currentFileChunkIndex + 1} из {_currentFileChunkCount}...");

            // Layout: 'W', '1', the 4-byte chunk index at offset 2, then the data from offset 6.
            // The array is always 774 bytes.
            Byte[] command = new Byte[FileChunkSize + (1 + 1 + 4)]; // 'W' + '1' + INT32 + CHUNK

            ByteUtil.AddCharToByteArray('W', ref command, 0);
            ByteUtil.AddCharToByteArray('1', ref command, 1);
            ByteUtil.AddIntToByteArray(_currentFileChunkIndex, ref command, 2);
            // The array starts as all zeros, so any part of the last chunk that ByteUtil does not
            // fill stays zero.
            ByteUtil.AddByteArrayChunkToByteArray(_currentFileBytes, _currentFileChunkIndex * FileChunkSize, ref command, 6,
                FileChunkSize);

            // Chunks are not logged, since the progress line above already records each step.
            SendToController(command, false);
        }

        private void SendCurrentFileProgram()
        {
            StartNetworkAction("Обработка файла на контроллере...");
            // For example, this sends "PP" for firmware, "PC" for a configuration and "PB" for a
            // boot file.
            SendToController("P" + (char)_currentFileType);
        }

        private void SendCurrentFileUnpack()
        {
            StartNetworkAction("Проверка файла на контроллере...");
            SendToController("U");
        }

        // Utility

        private void ParseControllerVersion(string responseBody)
        {
            // Throws on malformed JSON as well as on missing fields, and OnWebSocketMessage turns
            // either case into a disconnect message.
            var response = JObject.Parse(responseBody);
            var controllerSerial = (string)response["ZNum"];
            var controllerType = (string)response["Type"];
            var controllerFirmwareVersion = (string)response["VersProg"];

            if (string.IsNullOrWhiteSpace(controllerSerial) || string.IsNullOrWhiteSpace(controllerType) ||
                string.IsNullOrWhiteSpace(controllerFirmwareVersion))
            {
                throw new Exception("Некорректные данные версии контроллера");
            }

            // Only the part of Type before the first ':' is shown as the name; a Type without ':'
            // is used whole.
            ControllerName = controllerType.Split(':')[0];
            ControllerSerial = controllerSerial;
            ControllerFirmwareVersion = controllerFirmwareVersion;
        }

        private void SaveConfigToFile(string config)
        {
            if (SaveToFileDialog(config, FilterFileText))
            {
                AddToLog("Файл конфигурации сохранен");
            }
        }

        private void StartNetworkAction(string message = null)
        {
            IsActionPerformed = true;
            OverlayCaption = message ?? "Ждите, идет загрузка...";
        }

        private void StopNetworkAction(string controllerState = null)
        {
            IsActionPerformed = false;
            // With a null argument ControllerState is left as it was.
            if (controllerState != null)
            {
                ControllerState = controllerState;
            }
        }

        private void ClearLog()
        {
            Log = "";
        }

        private void AddToLog(string message, LogType type = LogType.None)
        {
            // With logging off nothing is stored, errors included.
            if (!IsLogEnabled)
            {
                return;
            }

            // Line breaks become spaces so that each entry stays on one line of the log.
            message = message.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            if (message.Length > 4096)
            {
                // For example, a 5000-character reply is logged as its first 4096 characters plus
                // an ellipsis.
                message = message.Substring(0, 4096) + "…";
            }

            // New entries go on top, each holding the time, the direction mark and the text, for
            // example "12:00:01.250  >  v".
            Log = $"{DateTime.Now:HH:mm:ss.fff}  {(char)type}  {message}" + Environment.NewLine + Log;
        }

        public void ControllerIpKeyDown(KeyEventArgs eventArgs)
        {
            // Connect on <Enter>
            if ((eventArgs.Key == Key.Return) && CanButtonConnect)
            {
                // Enter follows the same rule as the button, so while connected it disconnects.
                ButtonConnect();
            }
        }
    }
}
