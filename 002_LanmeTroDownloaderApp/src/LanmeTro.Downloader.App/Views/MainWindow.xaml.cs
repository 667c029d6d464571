/*
 * Hosts the main view model and ties it to two things outside the WPF window: a Windows Forms tray
 * icon and an optional floating drop-target window. The view model drives them through events
 * (scheduler, drop target, exit) and through property-change notices that copy the total speed
 * into the tooltip and the drop target. Closing runs through OnClosing twice: the first pass
 * either hides to the tray or waits for shutdown, and the second passes through. _exitRequested
 * and _shutDown tell these passes apart.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.App.ViewModels;
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.App.Views;

public partial class MainWindow : LocalizedWindow
{
    private DropTargetWindow? _dropTarget;
    private readonly System.Windows.Forms.NotifyIcon _trayIcon;
    /// <summary>
    /// Set only after ShutdownAsync has finished, so the following Close is let through.
    /// </summary>
    private bool _shutDown;
    /// <summary>
    /// Set by an explicit exit, so that closing skips the minimize-to-tray path.
    /// </summary>
    private bool _exitRequested;

    public MainWindow(SettingsService settingsService, DownloaderSettings settings)
    {
        InitializeComponent();
        ViewModel = new MainWindowViewModel(this, settingsService, settings);
        DataContext = ViewModel;
        _trayIcon = CreateTrayIcon();
        ViewModel.SchedulerRequested += ShowScheduler;
        ViewModel.DropTargetRequested += ShowDropTarget;
        // Close goes through the Dispatcher, so it runs on the window's thread whichever thread
        // raises the event.
        ViewModel.ExitRequested += () => Dispatcher.InvokeAsync(() => { _exitRequested = true; Close(); });
        ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        Closed += (_, _) => _trayIcon.Dispose();
        if (settings.ShowDropTargetOnStartup) Loaded += (_, _) => ShowDropTarget();
    }

    public MainWindowViewModel ViewModel { get; }

    /// <summary>The tray icon for the window's life: double-click shows the window, its menu opens or exits the program.</summary>
    private System.Windows.Forms.NotifyIcon CreateTrayIcon()
    {
        using var iconStream = Application.GetResourceStream(new Uri(IconPackUri, UriKind.Absolute)).Stream;
        var menu = new System.Windows.Forms.ContextMenuStrip();
        var open = menu.Items.Add(null, null, (_, _) => ShowFromTray());
        var exit = menu.Items.Add(null, null, (_, _) => ViewModel.RequestExit());
        // The menu texts are read each time the menu opens, so a language change shows without
        // rebuilding the menu.
        menu.Opening += (_, _) => (open.Text, exit.Text) = (LocalizationManager.Instance["OpenApp"], LocalizationManager.Instance["Exit"]);
        var trayIcon = new System.Windows.Forms.NotifyIcon { Icon = new System.Drawing.Icon(iconStream), Text = ViewModel.TrayTooltipText, ContextMenuStrip = menu, Visible = true };
        trayIcon.DoubleClick += (_, _) => ShowFromTray();
        return trayIcon;
    }

    private void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void ShowScheduler()
    {
        var window = ViewModel.CreateSchedulerWindow();
        window.Owner = this;
        window.ShowDialog();
        // Runs after the modal scheduler closes, so queue changes made there are reloaded; the
        // task is not awaited.
        _ = ViewModel.RefreshQueuesAsync();
    }

    private void ShowDropTarget()
    {
        // Only one drop target exists at a time, and its Closed handler clears the field so the
        // next request builds a new one.
        if (_dropTarget is null)
        {
            _dropTarget = new DropTargetWindow(
                open: ShowFromTray,
                pauseAll: () => ViewModel.StopAllCommand.Execute(null),
                toggleSpeedLimiter: () => _ = ViewModel.ToggleGlobalSpeedLimiterAsync(),
                exit: ViewModel.RequestExit);
            _dropTarget.LinkDropped += link => _ = ViewModel.AddDroppedLinkAsync(link);
            _dropTarget.Closed += (_, _) => _dropTarget = null;
        }
        _dropTarget.Show();
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to the speed and tooltip texts are handled here; other notices are ignored.
        if (e.PropertyName is not (nameof(MainWindowViewModel.TotalSpeedText) or nameof(MainWindowViewModel.TrayTooltipText))) return;
        _trayIcon.Text = ViewModel.TrayTooltipText;
        if (_dropTarget is null) return;
        _dropTarget.SpeedText = ViewModel.TotalSpeedText;
        _dropTarget.HasActivity = ViewModel.ActiveDownloadCount > 0;
    }

    private void CategoryTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is CategoryNodeViewModel node) ViewModel.SelectCategoryNode(node);
    }

    private void Downloads_MouseDoubleClick(object sender, MouseButtonEventArgs e) => ViewModel.OpenSelected();

    private void Open_Click(object sender, RoutedEventArgs e) => ViewModel.OpenSelected();

    private void OpenFolder_Click(object sender, RoutedEventArgs e) => ViewModel.OpenFolder();

    private void Scheduler_Click(object sender, RoutedEventArgs e) => ViewModel.RequestScheduler();

    private void DropTarget_Click(object sender, RoutedEventArgs e) => ViewModel.RequestDropTarget();

    private async void SpeedLimiter_Click(object sender, RoutedEventArgs e) => await ViewModel.ToggleGlobalSpeedLimiterAsync();

    private void Exit_Click(object sender, RoutedEventArgs e) => ViewModel.RequestExit();

    /// <summary>
    /// Hides the window to the tray when MinimizeToTrayOnClose is on and no exit was asked for; otherwise
    /// stops the scheduler, timers, queues and downloads, waits for them, then closes.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // The Close after shutdown, or a close another handler already cancelled, passes through
        // untouched.
        if (_shutDown || e.Cancel) return;
        // The close is cancelled before the await, because async void returns to WPF at the await;
        // the window stays open until the Close below.
        e.Cancel = true;
        if (!_exitRequested && ViewModel.Settings.MinimizeToTrayOnClose)
        {
            Hide();
            return;
        }
        await ViewModel.ShutdownAsync();
        _shutDown = true;
        Close();
    }
}
