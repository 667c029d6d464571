/*
 * Shows the add-URL dialog over its view model; the view model's CloseRequested sets DialogResult,
 * which ends the dialog, and the password is copied across by hand because PasswordBox.Password
 * cannot be bound.
 */
using System.Windows;
using LanmeTro.Downloader.App.ViewModels;

namespace LanmeTro.Downloader.App.Views;

public partial class AddUrlWindow : LocalizedWindow
{
    private readonly AddUrlViewModel _viewModel;

    public AddUrlWindow(AddUrlViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseRequested += CloseDialog;
        // Unsubscribing keeps a view model that outlives the window from holding a reference to
        // it.
        Closed += (_, _) => viewModel.CloseRequested -= CloseDialog;
        Loaded += (_, _) => AddressBox.Focus();
    }

    private void CloseDialog(bool accepted)
    {
        DialogResult = accepted;
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.Password = PasswordBox.Password;
    }
}
