/*
 * Backs the add-URL dialog: the fields hold the address and login, and both commands end the
 * dialog through CloseRequested.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanmeTro.Downloader.App.ViewModels;

/// <summary>The "add URL" dialog: an address and optional login for the server.</summary>
public sealed partial class AddUrlViewModel : ObservableObject
{
    [ObservableProperty] private string? address;
    [ObservableProperty] private string login = "";
    [ObservableProperty] private string password = "";
    [ObservableProperty] private bool useAuthorization;

    public event Action<bool>? CloseRequested;

    /// <summary>
    /// Accepting with an empty or whitespace-only address reports false, the same result as Cancel.
    /// </summary>
    [RelayCommand] private void Accept() => CloseRequested?.Invoke(!string.IsNullOrWhiteSpace(Address));
    [RelayCommand] private void Cancel() => CloseRequested?.Invoke(false);
}
