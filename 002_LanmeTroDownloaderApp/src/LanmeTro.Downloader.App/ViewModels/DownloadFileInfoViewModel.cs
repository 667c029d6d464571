/*
 * Backs the dialog shown before a download is added. It holds the editable address, save path,
 * category, queue and credential fields, and reports which button closed it by setting Action and
 * then raising CloseRequested. The host supplies MetadataLoader, AddCategoryHandler and Headers.
 * LoadMetadataAsync fills in the size, range support and a default file name from the probe.
 * InspectZipAsync reuses TotalBytes and Headers, so running it after the probe lets it pass the
 * probed size along.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.App.Services;
using LanmeTro.Downloader.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed partial class DownloadFileInfoViewModel : ObservableObject
{
    public ObservableCollection<string> Categories { get; } = new();
    /// <summary>
    /// Defaults to "Cancel" so a dialog closed without any command reads as cancelled; each command
    /// overwrites it before raising CloseRequested.
    /// </summary>
    public string Action { get; set; } = "Cancel";

    [ObservableProperty] private string address = "";
    [ObservableProperty] private string category = "Compressed";
    [ObservableProperty] private string saveAs = "";
    [ObservableProperty] private string description = "";
    [ObservableProperty] private string sizeText = "…";
    [ObservableProperty] private string queueName = "Main queue";
    [ObservableProperty] private string login = "";
    [ObservableProperty] private string password = "";
    [ObservableProperty] private bool rememberCategoryPath;
    [ObservableProperty] private bool useAuthorization;
    [ObservableProperty] private string probeStatus = "";
    [ObservableProperty] private string expectedHash = "";
    [ObservableProperty] private bool autoExtractZip;
    [ObservableProperty] private string zipPreviewText = "";
    [ObservableProperty] private bool isTorrent;
    [ObservableProperty] private string torrentInfoHash;
    [ObservableProperty] private string driveSpaceSummary = "";

    /// <summary>
    /// Runs on every SaveAs change, including the one LoadMetadataAsync makes, and uses the Arabic
    /// summary only when the language is "ar".
    /// </summary>
    partial void OnSaveAsChanged(string value)
    {
        DriveSpaceSummary = DiskSpaceValidator.GetDriveFreeSpaceSummary(value, LocalizationManager.Instance.Language == "ar");
    }

    public event Action? CloseRequested;
    public long? TotalBytes { get; set; }
    public bool SupportsRanges { get; set; }
    public IReadOnlyDictionary<string, string>? Headers { get; set; }
    public Func<Task<FileProbeResult>>? MetadataLoader { get; set; }
    public Func<Task>? AddCategoryHandler { get; set; }

    public async Task LoadMetadataAsync()
    {
        // Without a loader nothing is probed and SizeText keeps its "…" placeholder.
        if (MetadataLoader is null) return;
        try
        {
            ProbeStatus = LocalizationManager.Instance["Connecting"];
            var metadata = await MetadataLoader();
            TotalBytes = metadata.Size;
            SupportsRanges = metadata.SupportsRanges;
            SizeText = metadata.Size.HasValue ? DownloadItemViewModel.FormatBytes(metadata.Size.Value) : LocalizationManager.Instance["Unknown"];
            // Only an empty path or the placeholder name "download.bin" is replaced, and the
            // directory is kept: "C:\Dl\download.bin" with a probed name "a.zip" becomes
            // "C:\Dl\a.zip". An empty SaveAs yields just the bare file name.
            if (string.IsNullOrWhiteSpace(SaveAs) || Path.GetFileName(SaveAs) == "download.bin")
            {
                SaveAs = Path.Combine(Path.GetDirectoryName(SaveAs) ?? "", metadata.FileName);
            }

            ProbeStatus = $"{LocalizationManager.Instance["ResumeCapability"]}: {LocalizationManager.Instance[metadata.SupportsRanges ? "Yes" : "No"]} · {metadata.ContentType}";
        }
        catch (Exception ex)
        {
            ProbeStatus = ex.Message;
        }
    }

    /// <summary>
    /// Start, Later and CancelDialog differ only in the Action value they leave behind for the host
    /// to read.
    /// </summary>
    [RelayCommand]
    private void Start()
    {
        Action = "Start";
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void Later()
    {
        Action = "Later";
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void CancelDialog()
    {
        Action = "Cancel";
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private async Task AddCategoryAsync()
    {
        if (AddCategoryHandler is not null)
        {
            await AddCategoryHandler();
        }
    }

    [RelayCommand]
    private async Task InspectZipAsync()
    {
        // The address is checked before any request is made, and uri is used only when the check
        // passes.
        if (!SecurityValidator.IsSafeHttpUri(Address, out var uri))
        {
            ZipPreviewText = LocalizationManager.Instance.Language == "ar" ? "رابط HTTP/HTTPS غير آمن." : "Invalid HTTP/HTTPS URL.";
            return;
        }

        try
        {
            ZipPreviewText = LocalizationManager.Instance.Language == "ar" ? "جاري جلب قائمة ملفات الأرشيف عن بُعد (HTTP Range Request)..." : "Inspecting remote ZIP Central Directory via HTTP Range...";
            using var inspector = new RemoteZipInspector();
            // TotalBytes is null when no probe ran or the size was unknown.
            var entries = await inspector.InspectRemoteZipAsync(uri!, TotalBytes, Headers);
            if (entries.Count == 0)
            {
                ZipPreviewText = LocalizationManager.Instance.Language == "ar" ? "الأرشيف فارغ." : "ZIP archive is empty.";
                return;
            }

            // The listing is capped at 25 lines, but the header counts every entry: an archive
            // with 40 entries reports 40 items and shows the first 25.
            var top = entries.Take(25).Select(e => $"• {e.FullPath} ({DownloadItemViewModel.FormatBytes(e.UncompressedSize)})");
            ZipPreviewText = (LocalizationManager.Instance.Language == "ar" ? $"محتويات الأرشيف ({entries.Count} ملف):\n" : $"Remote ZIP Contents ({entries.Count} item(s)):\n") + string.Join("\n", top);
        }
        catch (Exception ex)
        {
            // Errors are shown in the preview text instead of being propagated.
            ZipPreviewText = (LocalizationManager.Instance.Language == "ar" ? "معاينة الأرشيف غير متوفرة: " : "ZIP Preview unavailable: ") + ex.Message;
        }
    }
}
