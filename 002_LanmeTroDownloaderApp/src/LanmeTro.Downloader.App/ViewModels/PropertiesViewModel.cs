/*
 * Copies a download item's fields into a fixed snapshot for the Properties dialog, formatting
 * Resume and the last-try time for the current language and culture. SavePath is the one
 * observable property, and ChangeLocationCommand replaces it with the result of a handler that the
 * caller supplies.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using LanmeTro.Downloader.App.Resources;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanmeTro.Downloader.App.ViewModels;

/// <summary>Download Properties dialog model.</summary>
public sealed partial class PropertiesViewModel : ObservableObject
{
    public PropertiesViewModel(DownloadItemViewModel item, bool canChangeLocation = false)
    {
        FileName = item.FileName;
        Url = item.Url;
        savePath = item.SavePath;
        Category = item.Category;
        QueueName = item.QueueName;
        Description = item.Description;
        Size = item.SizeText;
        Downloaded = item.DownloadedText;
        Status = item.Status;
        Resume = LocalizationManager.Instance[item.ResumeCapability ? "Yes" : "No"];
        // Created shows LastTryDate converted to local time in the current culture's general "G"
        // pattern, which is short date plus long time.
        Created = item.LastTryDate.ToLocalTime().ToString("G", CultureInfo.CurrentCulture);
        CanChangeLocation = canChangeLocation;
    }
    public string FileName { get; }
    public string Url { get; }
    [ObservableProperty]
    private string savePath;
    public string Category { get; }
    public string QueueName { get; }
    public string Description { get; }
    public string Size { get; }
    public string Downloaded { get; }
    public string Status { get; }
    public string Resume { get; }
    public string Created { get; }
    public bool CanChangeLocation { get; }
    /// <summary>
    /// Set through an object initializer; while it is null the command returns without doing
    /// anything.
    /// </summary>
    public Func<Task<string?>>? ChangeLocationHandler { get; init; }
    [RelayCommand]
    private async Task ChangeLocationAsync()
    {
        if (ChangeLocationHandler is null) return;
        var newPath = await ChangeLocationHandler();
        // A null, empty or whitespace result leaves the current path unchanged.
        if (!string.IsNullOrWhiteSpace(newPath)) SavePath = newPath;
    }
}
