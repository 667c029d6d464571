using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace LanmeTro.Downloader.App.ViewModels;

/// <summary>
/// View model dédié au sélecteur de file (modale). Aucune dépendance Setup :
/// on lui passe la liste des files nommées en construction, pas le SetupViewModel
/// entier. Le résultat est exposé via <see cref="CloseRequested"/> -> bool?
/// (true = validation, false = annulation).
/// </summary>
public sealed partial class QueuePickerViewModel : ObservableObject
{
    public ObservableCollection<string> Queues { get; } = new();

    [ObservableProperty]
    private string? selectedQueue;

    public QueuePickerViewModel(IEnumerable<string> queues, string? selected = null)
    {
        foreach (var q in queues) Queues.Add(q);
        SelectedQueue = selected ?? Queues.FirstOrDefault();
    }

    /// <summary>Invoqué par la vue pour fermer la modale avec le résultat.
    /// true = validation, false = annulation.</summary>
    public event Action<bool>? CloseRequested;

    [RelayCommand]
    private void Accept() => CloseRequested?.Invoke(true);

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);
}
