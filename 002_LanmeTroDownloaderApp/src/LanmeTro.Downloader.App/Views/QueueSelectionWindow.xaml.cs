/*
 * Queue picker dialog that ends itself when the view model asks to close, and detaches that
 * handler once the window has closed.
 */
using LanmeTro.Downloader.App.ViewModels;

namespace LanmeTro.Downloader.App.Views;

public partial class QueueSelectionWindow : LocalizedWindow
{
    private readonly QueuePickerViewModel _viewModel;

    public QueueSelectionWindow(QueuePickerViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseRequested += CloseDialog;
        Closed += (_, _) => viewModel.CloseRequested -= CloseDialog;
    }

    /// <summary>
    /// Setting DialogResult on a window opened with ShowDialog closes it and makes ShowDialog
    /// return this value.
    /// </summary>
    private void CloseDialog(bool accepted)
    {
        DialogResult = accepted;
    }
}
