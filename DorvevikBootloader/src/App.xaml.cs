/*
 * Opens the firmware update window when the application's Startup handler runs.
 */
using System.Windows;

namespace Dorvevik.Bootloader
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            FWUpdateWindow window = new FWUpdateWindow();
            // Show is non-modal and returns at once, leaving the window running.
            window.Show();
        }

    }
}
