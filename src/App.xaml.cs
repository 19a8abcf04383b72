/*
 * Checks for a stored license at startup and, if none loads, shows a license dialog; the app exits
 * unless that dialog returns true, otherwise the main window opens.
 */
using System.Windows;
using Licensing;

namespace TagPrintingSoftware;

public partial class App : Application
{
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        // Keep the app alive while the license window is modal.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        if (!LicenseService.TryLoadLicense(out _))
        {
            var license = new LicenseWindow();
            if (license.ShowDialog() != true)
            {
                Shutdown();
                return;
            }
        }

        // Set only after licensing succeeds, so closing the main window now ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
