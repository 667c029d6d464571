/*
 * Runs a modal text-entry dialog for a category name, where the bool from CloseRequested becomes
 * DialogResult. The handler is detached on Closed so the view model stops referencing the window.
 */
using LanmeTro.Downloader.App.ViewModels;

namespace LanmeTro.Downloader.App.Views;

public partial class CategoryNameWindow : LocalizedWindow
{
    private readonly TextEntryViewModel _viewModel;

    public CategoryNameWindow(TextEntryViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseRequested += CloseDialog;
        Closed += (_, _) => viewModel.CloseRequested -= CloseDialog;
    }

    private void CloseDialog(bool accepted)
    {
        DialogResult = accepted;
    }
}
