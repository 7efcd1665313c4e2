using System.Windows;

namespace draviDex
{
    /// <summary>
    /// The licence manager application; App.xaml opens MainWindow at start.
    /// </summary>
    public partial class App : Application
    {
    }
}
