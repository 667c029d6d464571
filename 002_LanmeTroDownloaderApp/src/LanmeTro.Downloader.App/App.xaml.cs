using System.Windows;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.App.Services;
using LanmeTro.Downloader.App.ViewModels;
using LanmeTro.Downloader.App.Views;
using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.Data;

namespace LanmeTro.Downloader.App;

public partial class App : Application
{
    private readonly SingleInstancePipe _pipe = new();
    private readonly CancellationTokenSource _pipeCts = new();

    /// <summary>
    /// A second launch hands its arguments to the running copy and exits. The first opens the store,
    /// loads the settings, shows the main window, then serves the arguments of later launches (and of the
    /// browser host) and its own start arguments.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A second launch forwards its arguments and exits before touching the store.
        if (await SingleInstancePipe.ForwardAsync(e.Args))
        {
            Shutdown();
            return;
        }

        await DownloaderDbContextFactory.InitializeAsync();
        // Downloads left interrupted by the last run are recovered before the window appears.
        await new DownloadRepository(DownloaderDbContextFactory.CreateOptions()).RecoverInterruptedAsync();
        var settingsService = new SettingsService();
        var settings = await settingsService.LoadAsync();
        // These validator switches are static and must be set before any source is checked.
        SecurityValidator.FamilyContentShieldEnabled = settings.EnableFamilyContentShield;
        SecurityValidator.BlockMusicPlatformsEnabled = settings.BlockMusicPlatforms;
        LocalizationManager.Instance.SetLanguage(settings.Language);
        MainWindowViewModel.ApplyThemeResources(settings.DarkThemeEnabled);

        var window = new MainWindow(settingsService, settings);
        MainWindow = window;
        window.Show();
        // Startup waits for the view model to initialize before any launch arguments are handled.
        await window.ViewModel.Initialization;

        // Pipe callbacks arrive off the UI thread, so they are marshalled to the dispatcher.
        _pipe.ArgumentsReceived += args => Dispatcher.InvokeAsync(() => window.ViewModel.HandleLaunchArgumentsAsync(args));
        _ = _pipe.RunServerAsync(_pipeCts.Token);
        await window.ViewModel.HandleLaunchArgumentsAsync(e.Args);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // This stops the pipe server started in OnStartup.
        _pipeCts.Cancel();
        base.OnExit(e);
    }
}
