/*
 * Hosts the batch download dialog. It binds to its view model and closes with whatever result the
 * view model's CloseRequested reports. Its two radio buttons set the view model's pattern-or-list
 * mode flag.
 */
using System.Windows;
using LanmeTro.Downloader.App.ViewModels;

namespace LanmeTro.Downloader.App.Views;

public partial class BatchDownloadWindow : LocalizedWindow
{
    private readonly BatchDownloadViewModel _viewModel;

    public BatchDownloadWindow(BatchDownloadViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseRequested += result => DialogResult = result;
    }

    private void PatternModeRadio_Checked(object sender, RoutedEventArgs e)
    {
        // The null check covers a Checked event raised during InitializeComponent, before
        // _viewModel has been assigned.
        if (_viewModel is not null)
            _viewModel.UsePatternMode = true;
    }

    private void ListModeRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
            _viewModel.UsePatternMode = false;
    }
}
