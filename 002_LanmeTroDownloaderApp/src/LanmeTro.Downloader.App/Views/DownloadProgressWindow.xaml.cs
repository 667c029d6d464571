/*
 * Hosts the live progress dialog for a download and keeps its segment grid headers and view model
 * text in the current language. Closing the window, whether through the view model's
 * CloseRequested or by the user, cancels the download unless the status shows the completed text
 * or the download is paused. Every handler added in the constructor, including the one on the
 * LocalizationManager singleton, is removed on Closed.
 */
using System.ComponentModel;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.App.ViewModels;

namespace LanmeTro.Downloader.App.Views;

public partial class DownloadProgressWindow : LocalizedWindow
{
    private readonly ProgressDialogViewModel _viewModel;

    public DownloadProgressWindow(ProgressDialogViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseRequested += CloseDialog;
        LocalizationManager.Instance.PropertyChanged += LocalizationChanged;
        Closing += OnClosing;
        Closed += OnClosed;
        RefreshHeaders();
    }

    private void CloseDialog()
    {
        Close();
    }

    private void LocalizationChanged(object? sender, PropertyChangedEventArgs e)
    {
        RefreshHeaders();
        _viewModel.RefreshLanguage();
    }

    private void RefreshHeaders()
    {
        // Skips the update when the grid lacks the four expected columns, so indexing cannot go
        // out of range.
        if (SegmentsGrid.Columns.Count < 4) return;
        SegmentsGrid.Columns[0].Header = LocalizationManager.Instance["SegmentNumber"];
        SegmentsGrid.Columns[1].Header = LocalizationManager.Instance["StartPositions"];
        SegmentsGrid.Columns[2].Header = LocalizationManager.Instance["Downloaded"];
        SegmentsGrid.Columns[3].Header = LocalizationManager.Instance["Info"];
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Compares against the Completed text in the current language, so a close after completion
        // does not cancel anything.
        if (_viewModel.StatusText != LocalizationManager.Instance["Completed"] && !_viewModel.IsPaused)
            _viewModel.CancelAction?.Invoke();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _viewModel.CloseRequested -= CloseDialog;
        LocalizationManager.Instance.PropertyChanged -= LocalizationChanged;
        Closing -= OnClosing;
        Closed -= OnClosed;
    }
}
