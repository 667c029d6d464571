/*
 * Hosts the scheduler. The window builds its own view model from the repository and the
 * queue-control callbacks, and loads the model's data once the window has loaded. It passes the
 * model's close request on through its own CloseRequested before closing.
 */
using System;
using System.Windows;
using LanmeTro.Downloader.App.ViewModels;
using LanmeTro.Downloader.Core.Scheduling;
using LanmeTro.Downloader.Data;
using System.Threading.Tasks;

namespace LanmeTro.Downloader.App.Views;

public partial class SchedulerWindow : LocalizedWindow
{
    private readonly SchedulerViewModel _viewModel;

    public event EventHandler? CloseRequested;

    public SchedulerWindow(DownloadRepository repository, Func<string, Task> startQueue, Action<string> stopQueue, Action<PostCompletionAction> postAction, Action<string, int> updateConcurrency)
    {
        InitializeComponent();
        _viewModel = new SchedulerViewModel(repository, startQueue, stopQueue, postAction, updateConcurrency);
        DataContext = _viewModel;
        _viewModel.CloseRequested += OnViewModelCloseRequested;
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.InitializeAsync();
    }

    private void OnViewModelCloseRequested(object? sender, EventArgs e)
    {
        // Listeners are notified before Close, while the window is still open.
        CloseRequested?.Invoke(this, EventArgs.Empty);
        Close();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Detaching here lets the view model drop its reference to this closed window.
        _viewModel.CloseRequested -= OnViewModelCloseRequested;
        Closed -= OnClosed;
    }
}
