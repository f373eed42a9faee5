/*
 * Starts the program: the generated STA Main creates this application, which creates the main
 * window in code (its layout is built by MainWindow.InitializeComponent) and ends when that window
 * closes, whatever other windows are still open.
 */
using System.Windows;

namespace KsaRestaurantPos.Wpf;

public partial class App : Application
{
    private void App_Startup(object sender, StartupEventArgs e)
    {
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
