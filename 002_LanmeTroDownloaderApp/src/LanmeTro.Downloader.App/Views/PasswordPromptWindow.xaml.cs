/*
 * Code-behind for a modal password prompt: it binds the view model, turns the model's close
 * request into the dialog result, and pushes the password box text into the model.
 */
using LanmeTro.Downloader.App.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace LanmeTro.Downloader.App.Views;

public partial class PasswordPromptWindow : LocalizedWindow
{
    private readonly PasswordPromptViewModel _viewModel;

    public PasswordPromptWindow(PasswordPromptViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        _viewModel = viewModel;

        // Listen for close requests from the ViewModel
        viewModel.CloseRequested += success =>
        {
            DialogResult = success;
            Close();
        };

        // Focus the password box on load
        Loaded += (_, _) => MasterPasswordBox.Focus();
    }

    /// <summary>
    /// PasswordBox.Password cannot be data-bound in WPF, so each change is copied here;
    /// ShowPasswordPrompt later reads the model's Password.
    /// </summary>
    private void MasterPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.Password = MasterPasswordBox.Password;
    }
}
