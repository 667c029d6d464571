/*
 * Turns one BandwidthAnalyticsSummary into display text in the constructor. Byte totals are
 * formatted through DownloadItemViewModel.FormatBytes, and each category breakdown entry is copied
 * into CategoryRows. The text properties are get-only, so showing a newer summary needs a new view
 * model. The backup and restore commands call the delegates that the host assigns.
 */
using System.Collections.ObjectModel;
using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanmeTro.Downloader.App.ViewModels;

/// <summary>
/// ShareCaption is PercentageOfTotal formatted to one decimal place, so 33.333 becomes "33.3%". The
/// raw double is kept alongside it for use as a numeric value.
/// </summary>
public sealed record CategoryStatRowViewModel(
    string Category,
    int FileCount,
    string TotalVolumeText,
    double PercentageOfTotal,
    string ShareCaption);

public sealed partial class AnalyticsViewModel : ObservableObject
{
    [ObservableProperty] private string statusMessage = "Ethical & Authorized Transfer Policy Active · DRM/Subscription Scraping Disabled";

    public string TodayVolumeText { get; }
    public string SevenDaysVolumeText { get; }
    public string ThirtyDaysVolumeText { get; }
    public string AllTimeVolumeText { get; }
    public string CompletionSummaryText { get; }
    public string StorageModeText { get; }
    public ObservableCollection<CategoryStatRowViewModel> CategoryRows { get; } = new();
    public Func<Task>? BackupAction { get; set; }
    public Func<Task>? RestoreAction { get; set; }

    public AnalyticsViewModel(BandwidthAnalyticsSummary summary)
    {
        TodayVolumeText = DownloadItemViewModel.FormatBytes(summary.BytesToday);
        SevenDaysVolumeText = DownloadItemViewModel.FormatBytes(summary.BytesLast7Days);
        ThirtyDaysVolumeText = DownloadItemViewModel.FormatBytes(summary.BytesLast30Days);
        AllTimeVolumeText = DownloadItemViewModel.FormatBytes(summary.BytesAllTime);
        CompletionSummaryText = $"{summary.CompletedFiles} completed · {summary.UnfinishedFiles} unfinished ({summary.TotalFiles} total)";
        // The static portable-mode flag is read once, at construction, so the text does not follow
        // later changes to it.
        StorageModeText = DownloaderDbContextFactory.IsPortableMode
            ? "Portable USB Mode (PortableData)"
            : "Standard User AppData Mode";

        // Rows are added in the order CategoryBreakdown yields them, and nothing is sorted here.
        foreach (var cat in summary.CategoryBreakdown)
        {
            CategoryRows.Add(new CategoryStatRowViewModel(
                cat.Category,
                cat.FileCount,
                DownloadItemViewModel.FormatBytes(cat.TotalBytes),
                cat.PercentageOfTotal,
                $"{cat.PercentageOfTotal:0.0}%"));
        }
    }

    [RelayCommand]
    private async Task ExportBackupAsync()
    {
        // When no delegate has been assigned, the command finishes without doing anything.
        if (BackupAction != null)
        {
            await BackupAction();
        }
    }

    [RelayCommand]
    private async Task ImportBackupAsync()
    {
        if (RestoreAction != null)
        {
            await RestoreAction();
        }
    }
}
