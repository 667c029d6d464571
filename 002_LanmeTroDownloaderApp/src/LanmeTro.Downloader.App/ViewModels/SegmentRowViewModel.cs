/*
 * Builds a read-only row for one stored download segment, computing its 1-based number, byte
 * count, percent progress and formatted size once in the constructor. Only Info is recomputed from
 * Status when RefreshLanguage signals a language change, and any status other than Active,
 * Completed or Error displays as Queued.
 */
using System;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanmeTro.Downloader.App.ViewModels;

/// <summary>View model for a read-only download segment row.</summary>
public sealed class SegmentRowViewModel : ObservableObject
{
    public SegmentRowViewModel(DownloadSegmentEntity entity, long? total)
    {
        Number = entity.Index + 1; StartByte = entity.StartByte; EndByte = entity.EndByte;
        // The byte range is inclusive, so 0..999 gives 1000 bytes; an inverted range becomes 0.
        TotalBytes = Math.Max(0, entity.EndByte - entity.StartByte + 1);
        // A zero length yields 0% rather than dividing by zero; 250 of 1000 bytes gives 25.
        Progress = TotalBytes == 0 ? 0 : Math.Clamp(entity.DownloadedBytes * 100.0 / TotalBytes, 0, 100);
        Downloaded = DownloadItemViewModel.FormatBytes(entity.DownloadedBytes);
        Status = entity.Status;
    }
    public int Number { get; }
    public long StartByte { get; }
    public long EndByte { get; }
    public long TotalBytes { get; }
    public double Progress { get; }
    public string Downloaded { get; }
    public string Status { get; }
    public string Info => Status == "Active" ? LocalizationManager.Instance["ReceivingData"] : LocalizationManager.Instance[Status == "Completed" ? "Completed" : Status == "Error" ? "Error" : "Queued"];
    public void RefreshLanguage() => OnPropertyChanged(nameof(Info));
}
