using System.Windows;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// Stand-in for MahApps' styled window: a plain WPF Window.
    /// </summary>
    public class MetroWindow : Window
    {
    }
}
