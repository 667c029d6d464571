using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using LanmeTro.Downloader.App.ViewModels;
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.App.Views;

public partial class MainWindow : LocalizedWindow
{
    private DropTargetWindow? _dropTarget;
    private bool _shutDown;

    public MainWindow(SettingsService settingsService, DownloaderSettings settings)
    {
        InitializeComponent();
        ViewModel = new MainWindowViewModel(this, settingsService, settings);
        DataContext = ViewModel;
        ViewModel.SchedulerRequested += ShowScheduler;
        ViewModel.DropTargetRequested += ShowDropTarget;
        ViewModel.ExitRequested += () => Dispatcher.InvokeAsync(Close);
        ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        if (settings.ShowDropTargetOnStartup) Loaded += (_, _) => ShowDropTarget();
    }

    public MainWindowViewModel ViewModel { get; }

    private void ShowScheduler()
    {
        var window = ViewModel.CreateSchedulerWindow();
        window.Owner = this;
        window.ShowDialog();
        _ = ViewModel.RefreshQueuesAsync();
    }

    private void ShowDropTarget()
    {
        if (_dropTarget is null)
        {
            _dropTarget = new DropTargetWindow(
                open: () => { Show(); WindowState = WindowState.Normal; Activate(); },
                pauseAll: () => ViewModel.StopAllCommand.Execute(null),
                toggleSpeedLimiter: () => _ = ViewModel.ToggleGlobalSpeedLimiterAsync(),
                exit: ViewModel.RequestExit);
            _dropTarget.LinkDropped += link => _ = ViewModel.EnqueueAdd(link);
            _dropTarget.Closed += (_, _) => _dropTarget = null;
        }
        _dropTarget.Show();
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_dropTarget is null || e.PropertyName is not (nameof(MainWindowViewModel.TotalSpeedText) or nameof(MainWindowViewModel.TrayTooltipText))) return;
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

    /// <summary>Stops the scheduler, timers, queues and downloads, waits for them, then closes.</summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_shutDown || e.Cancel) return;
        e.Cancel = true;
        await ViewModel.ShutdownAsync();
        _shutDown = true;
        Close();
    }
}
