/*
 * Represents a node in a category tree whose display name is localized on demand. RefreshLanguage
 * recurses through Children so the whole subtree re-raises Name after a language switch.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LanmeTro.Downloader.App.Resources;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed class CategoryNodeViewModel : ObservableObject
{
    public CategoryNodeViewModel(string key, string filter, IEnumerable<CategoryNodeViewModel>? children = null)
    { Key = key; Filter = filter; Children = new(children ?? Enumerable.Empty<CategoryNodeViewModel>()); }
    public string Key { get; }
    public string Filter { get; }
    public string Name => Key.StartsWith('@') ? Key[1..] : LocalizationManager.Instance[Key];
    public ObservableCollection<CategoryNodeViewModel> Children { get; }
    public void RefreshLanguage() { OnPropertyChanged(nameof(Name)); foreach (var c in Children) c.RefreshLanguage(); }
}
