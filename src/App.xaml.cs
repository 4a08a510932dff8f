/*
 * Forwards a parsed send request to an already running instance and exits, or else opens the main
 * window.
 */
using System.Windows;
using IxbeRia.Services;
using IxbeRia.Views;

namespace IxbeRia;

public partial class App : Application
{
    private void App_Startup(object sender, StartupEventArgs e)
    {
        string? send = ExternalCommandService.ParseSend(e.Args);
        if (send != null && ExternalCommandService.TrySendToRunningInstance(send))
        {
            Shutdown();
            return;
        }
        // This is also reached when forwarding failed, so the request is kept rather than lost.
        ExternalCommandService.PendingSendPath = send;
        var win = new MainWindow();
        MainWindow = win;
        win.Show();
    }
}
