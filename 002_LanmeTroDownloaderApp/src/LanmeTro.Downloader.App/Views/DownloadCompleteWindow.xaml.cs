/*
 * Shows the download-complete dialog, and any CloseRequested from the view model closes it with
 * DialogResult true. The subscription is removed once the window has closed.
 */
using LanmeTro.Downloader.App.ViewModels;

namespace LanmeTro.Downloader.App.Views;

public partial class DownloadCompleteWindow : LocalizedWindow
{
    private readonly DownloadCompleteViewModel _viewModel;

    public DownloadCompleteWindow(DownloadCompleteViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseRequested += CloseDialog;
        Closed += (_, _) => viewModel.CloseRequested -= CloseDialog;
    }

    private void CloseDialog()
    {
        DialogResult = true;
    }
}
