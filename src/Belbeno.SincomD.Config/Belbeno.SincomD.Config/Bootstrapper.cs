/*
 * Starts the Caliburn.Micro application: the constructor initializes the framework, and on startup
 * MainWindowViewModel is shown as the root window.
 */
using System.Windows;
using Caliburn.Micro;
using Belbeno.SincomD.Config.ViewModels;

namespace Belbeno.SincomD.Config
{
    public class Bootstrapper : BootstrapperBase
    {
        public Bootstrapper()
        {
            Initialize();
        }

        protected override void OnStartup(object sender, StartupEventArgs e)
        {
            DisplayRootViewFor<MainWindowViewModel>();
        }
    }
}
