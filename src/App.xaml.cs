/*
 * Opens the main window at startup; its constructor creates the players and starts the servers.
 */
using System.Windows;

namespace PeldaVio
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            MainWindow window = new MainWindow();
            window.Show();
        }
    }
}
