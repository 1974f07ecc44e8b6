// A small replacement for the Caliburn.Micro package, which is not available here.
using System;
using System.Windows;

namespace Caliburn.Micro
{
    public class BootstrapperBase
    {
        protected void Initialize()
        {
            Application.Current.Startup += OnStartup;
        }

        protected virtual void OnStartup(object sender, StartupEventArgs e)
        {
        }

        // ...ViewModels.XViewModel -> ...Views.XView
        protected void DisplayRootViewFor<TViewModel>()
        {
            var viewModelType = typeof(TViewModel);
            var viewName = viewModelType.FullName.Replace(".ViewModels.", ".Views.");
            viewName = viewName.Substring(0, viewName.Length - "Model".Length);

            // The view model comes from its parameterless constructor here; Caliburn.Micro gets it
            // from its IoC container.
            var viewModel = Activator.CreateInstance(viewModelType);
            var view = (Window)Activator.CreateInstance(viewModelType.Assembly.GetType(viewName, true));
            ViewBinder.Bind(view, viewModel);
            view.DataContext = viewModel;
            Application.Current.MainWindow = view;
            view.Show();
        }
    }
}
