/*
 * Small view models for shared dialogs: a selectable weekday entry and a text prompt that asks its
 * view to close.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed class DaySelectionViewModel(DayOfWeek day, string displayName) : ObservableObject
{
    private bool _isSelected;
    public DayOfWeek Day { get; } = day;
    public string DisplayName { get; } = displayName;
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
}

public sealed partial class TextEntryViewModel : ObservableObject
{
    [ObservableProperty] private string text = "";
    public event Action<bool>? CloseRequested;
    /// <summary>
    /// CloseRequested carries true for Accept and false for Cancel.
    /// </summary>
    [RelayCommand] private void Accept() => CloseRequested?.Invoke(true);
    [RelayCommand] private void Cancel() => CloseRequested?.Invoke(false);
}
