using System.Windows;
using TranscribeApp.Desktop.DesignGallery;
using TranscribeApp.Desktop.Pages;
using TranscribeApp.Desktop.Services;
using Velopack;

namespace TranscribeApp.Desktop;

/// <summary>
/// The start: Velopack first, then the services, the theme and the main window; the worker, the
/// account and the update check after it shows. Two argument forms serve the design work:
/// <c>--gallery [png]</c> opens the design gallery (which saves itself and closes when given a
/// path), and <c>--capture &lt;png&gt; &lt;tag&gt;</c> saves a screenshot of a section and exits.
/// </summary>
public partial class App : Application
{
    private AppServices? _services;

    [STAThread]
    public static void Main()
    {
        // Velopack's install, update and uninstall hooks run here and may end the process.
        VelopackApp.Build().Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        SettingsPage.MigrateStartupEntry();
        _services = new AppServices();
        ThemeService.Initialize(AppTheme.System);

        if (e.Args is ["--gallery", ..])
        {
            new DesignGalleryWindow(e.Args.Length > 1 ? e.Args[1] : null).Show();
            return;
        }

        var window = new MainWindow(_services);
        MainWindow = window;
        window.Show();

        if (e.Args is ["--capture", var png, var tag])
        {
            if (tag is "scribe" or "translate") window.ShowLiveDemo(tag, openOptions: false);
            else window.ShowSection(tag);
            await window.WaitForRenderAsync();
            window.Capture(png);
            Shutdown();
            return;
        }

        _services.Worker.Start();
        await _services.RecoverUsageAsync();
        await _services.RefreshAccountAsync();
        if (_services.BackendTokens is { Account: null })
            window.ShowSection("welcome");
        await Updater.CheckInBackgroundAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Updater.ApplyOnExit();
        // Off the UI thread, so the worker's shutdown never waits on the dispatcher it would block.
        if (_services is { } services)
            Task.Run(() => services.DisposeAsync().AsTask()).Wait();
        base.OnExit(e);
    }
}
