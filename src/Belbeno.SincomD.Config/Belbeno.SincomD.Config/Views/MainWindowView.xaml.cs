/*
 * Window code-behind: after the XAML loads, the ControllerIp element gets keyboard focus so the
 * address can be typed at once.
 */
using System.Windows;
using System.Windows.Controls;

namespace Belbeno.SincomD.Config.Views
{
    public partial class MainWindowView : Window
    {
        public MainWindowView()
        {
            InitializeComponent();

            // Focus on IP textbox
            ControllerIp.Focus();
        }
    }
}
