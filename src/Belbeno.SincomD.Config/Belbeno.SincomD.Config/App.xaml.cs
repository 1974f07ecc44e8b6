using System.Windows;

namespace Belbeno.SincomD.Config
{
    public partial class App : Application
    {
    }
}
