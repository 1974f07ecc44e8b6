/*
 * Derives the controller's HTTP and WebSocket addresses from ControllerIp on every read.
 */
using Caliburn.Micro;
using static Belbeno.SincomD.Util.IpUtil;

namespace Belbeno.SincomD.Config.ViewModels
{
    public partial class MainWindowViewModel
    {
        private string ControllerHttp => $"http://{ControllerIp}/";
        private string ControllerWs => $"ws://{ControllerIp}/DBG18";
    }
}
