/*
 * Shows the options dialog bound to its view model. When the view model raises Saved, the dialog
 * closes with DialogResult true, and the handler is detached after closing.
 */
using LanmeTro.Downloader.App.ViewModels;

namespace LanmeTro.Downloader.App.Views;

public partial class OptionsWindow : LocalizedWindow
{
    private readonly OptionsViewModel _viewModel;

    public OptionsWindow(OptionsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.Saved += CloseDialog;
        Closed += (_, _) => viewModel.Saved -= CloseDialog;
    }

    private void CloseDialog()
    {
        DialogResult = true;
    }
}
