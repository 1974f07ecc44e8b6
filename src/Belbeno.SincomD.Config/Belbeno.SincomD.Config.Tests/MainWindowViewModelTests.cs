/*
 * Checks MainWindowViewModel's connect action in two cases: an address that fails validation, and
 * a websocket-sharp server on loopback whose /DBG18 service closes the session on 'v'. The second
 * test starts that server before connecting and stops it in finally. It polls the log because the
 * close arrives asynchronously.
 */
using System.Net;
using System.Threading;
using Belbeno.SincomD.Config.ViewModels;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

namespace Belbeno.SincomD.Config.Tests
{
    public class MainWindowViewModelTests
    {
        [Fact]
        public void ButtonConnect_WithInvalidAddress_OpensNoConnection()
        {
            var viewModel = new MainWindowViewModel { ControllerIp = "abc" };
            // The guard is already false here, yet ButtonConnect is called directly to check that
            // the method itself refuses the address.
            Assert.False(viewModel.CanButtonConnect);

            viewModel.ButtonConnect();

            Assert.Equal("Указан некорректный IP-адрес", viewModel.ControllerState);
            Assert.False(viewModel.IsConnected);
            Assert.False(viewModel.OverlayIsVisible);
            // A valid address with a port turns the guard on, so CanButtonConnect follows
            // ControllerIp.
            viewModel.ControllerIp = "127.0.0.1:8080";
            Assert.True(viewModel.CanButtonConnect);
        }

        // Контроллер, который на запрос версии закрывает соединение без кода
        private class ClosingController : WebSocketBehavior
        {
            protected override void OnMessage(MessageEventArgs e)
            {
                if (e.Data == "v")
                {
                    Sessions.CloseSession(ID);
                }
            }
        }

        [Fact]
        public void ButtonConnect_AsksVersionOnDbg18_AndReportsClose()
        {
            var server = new WebSocketServer(IPAddress.Loopback, 18018);
            server.AddWebSocketService<ClosingController>("/DBG18");
            server.Start();
            try
            {
                var viewModel = new MainWindowViewModel { ControllerIp = "127.0.0.1:18018", IsLogEnabled = true };
                viewModel.ButtonConnect();

                // OnWebSocketClose пишет в лог после ControllerState
                Assert.True(SpinWait.SpinUntil(() => viewModel.Log.Contains("Соединение закрыто по запросу"), 5000));
                Assert.Equal("Соединение закрыто", viewModel.ControllerState);
                Assert.Contains("  >  v", viewModel.Log);
                Assert.False(viewModel.OverlayIsVisible);
            }
            finally
            {
                // Stopping in finally frees port 18018 even when an assertion throws.
                server.Stop();
            }
        }
    }
}
