using System.Windows;
using Slicinator.Services;
using Velopack;

namespace Slicinator;

public partial class App : System.Windows.Application
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack must handle its install and update hooks before any WPF object is created, so
        // this runs first.
        VelopackApp.Build().Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The region overlay is only hidden, so the last-window rule would keep the app running.
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        var mainWindow = new MainWindow();
        MainWindow = mainWindow;
        mainWindow.Show();
        AppUpdateRunner.CheckForUpdatesAfterDelayAsync(mainWindow);
    }
}
