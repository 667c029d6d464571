using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanmeTro.Downloader.App.Resources;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed partial class PasswordPromptViewModel : ObservableObject
{
    /// <summary>
    /// Gets or sets the password property.
    /// </summary>
	[ObservableProperty]
	private string password = "";

    /// <summary>
    /// Gets or sets the prompt text property.
    /// </summary>
	[ObservableProperty]
	private string promptText = "";

    /// <summary>
    /// Gets or sets the title property.
    /// </summary>
	[ObservableProperty]
	private string title = "";

    /// <summary>
    /// Gets or sets the error text property.
    /// </summary>
	[ObservableProperty]
	private string errorText = "";

    /// <summary>
    /// Raised with true only after a non-blank password is entered, and with false on cancel.
    /// </summary>
    public event Action<bool>? CloseRequested;

    [RelayCommand]
    private void Submit()
    {
        // Whitespace-only input counts as empty, so the dialog stays open and shows an error
        // instead of raising CloseRequested.
        if (string.IsNullOrWhiteSpace(Password))
        {
            ErrorText = LocalizationManager.Instance["VaultMasterPasswordRequired"];
            return;
        }
        CloseRequested?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke(false);
    }
}
