using System.Windows;

namespace DilemmaDesktop;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The main window is the whole program; closing it ends the process (OnLastWindowClose).
        new MainWindow().Show();
    }
}
