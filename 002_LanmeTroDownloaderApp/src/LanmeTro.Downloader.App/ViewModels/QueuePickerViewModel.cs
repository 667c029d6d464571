using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace LanmeTro.Downloader.App.ViewModels;

/// <summary>
/// View model of the queue picker (modal). It is given the list of queue names
/// when built, nothing more. The result comes through <see cref="CloseRequested"/>
/// (true = accepted, false = cancelled).
/// </summary>
public sealed partial class QueuePickerViewModel : ObservableObject
{
    public ObservableCollection<string> Queues { get; } = new();

    [ObservableProperty]
    private string? selectedQueue;

    public QueuePickerViewModel(IEnumerable<string> queues, string? selected = null)
    {
        foreach (var q in queues) Queues.Add(q);
        // The given name is selected even if it is not in Queues. Without one the first queue is
        // selected, or null when the list is empty.
        SelectedQueue = selected ?? Queues.FirstOrDefault();
    }

    /// <summary>Raised to close the modal with its result:
    /// true = accepted, false = cancelled.</summary>
    public event Action<bool>? CloseRequested;

    [RelayCommand]
    private void Accept() => CloseRequested?.Invoke(true);

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);
}
