/*
 * Keeps one download row in step with its stored record and with live progress. The constructor
 * copies the entity, rebuilds the request headers from its Referer and User-Agent, and works out
 * the starting percentage. Update takes HTTP samples and works out speed from the bytes received
 * since the previous sample, while ApplyTorrentSwarmReport takes the swarm's own speed. Both end
 * in SetProgress, which stores the counts, percentage and state and raises notices for the derived
 * texts. Because the state is translated only when read, RefreshLanguage just re-raises Status and
 * SizeText.
 */
using System.IO;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanmeTro.Downloader.App.ViewModels;

/// <summary>One row of the downloads list, over a stored <see cref="DownloadItemEntity"/>.</summary>
public sealed partial class DownloadItemViewModel : ObservableObject
{
    private string _statusKey;
    /// <summary>
    /// Time and received count of the previous sample; together they are the base for the next
    /// speed figure.
    /// </summary>
    private DateTime _lastSample = DateTime.UtcNow;
    private long _lastBytes;

    public DownloadItemViewModel(DownloadItemEntity entity)
    {
        Id = entity.Id;
        url = entity.Url;
        savePath = entity.SavePath;
        Category = entity.Category;
        queueName = entity.QueueName;
        description = entity.Description ?? "";
        _statusKey = entity.Status;
        TotalBytes = entity.TotalBytes;
        // Seeds the speed base with the stored count, so the first sample after a restart counts
        // only the new bytes.
        DownloadedBytes = _lastBytes = entity.DownloadedBytes;
        ResumeCapability = entity.ResumeCapability;
        IsTorrent = entity.IsTorrent;
        TorrentInfoHash = entity.TorrentInfoHash;
        speedLimitKbps = entity.SpeedLimitKbps;
        LastTryDate = entity.CreatedAt;
        // Example: 250 of 1000 bytes gives 25; an unknown or zero total gives 0.
        ProgressValue = TotalBytes is > 0 ? Math.Clamp(DownloadedBytes * 100d / TotalBytes.Value, 0, 100) : 0;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(entity.Referer)) headers["Referer"] = entity.Referer;
        if (!string.IsNullOrWhiteSpace(entity.UserAgent)) headers["User-Agent"] = entity.UserAgent;
        // Null rather than an empty dictionary when neither header is stored.
        requestHeaders = headers.Count == 0 ? null : headers;
    }

    public Guid Id { get; }
    public string Category { get; }
    public bool ResumeCapability { get; }
    public bool IsTorrent { get; }
    public string? TorrentInfoHash { get; }
    public DateTimeOffset LastTryDate { get; }

    [ObservableProperty] private string url;
    [ObservableProperty] private string savePath;
    [ObservableProperty] private string queueName;
    [ObservableProperty] private string description;
    [ObservableProperty] private int? speedLimitKbps;
    [ObservableProperty] private IReadOnlyDictionary<string, string>? requestHeaders;
    [ObservableProperty] private string? expectedHash;
    [ObservableProperty] private bool autoExtractZip;
    [ObservableProperty] private List<Uri>? mirrorUris;
    [ObservableProperty] private long currentSpeedBytesPerSecond;
    [ObservableProperty] private double progressValue;

    public Uri? Uri => Uri.TryCreate(Url, UriKind.Absolute, out var uri) ? uri : null;
    public string FileName => Path.GetFileName(SavePath.TrimEnd('\\', '/'));
    public long? TotalBytes { get; private set; }
    public long DownloadedBytes { get; private set; }
    public string SizeText => TotalBytes is { } total ? FormatBytes(total) : LocalizationManager.Instance["Unknown"];
    public string DownloadedText => FormatBytes(DownloadedBytes);

    /// <summary>
    /// The state in the UI language. It is set with the state's name ("Paused", "Completed", ...,
    /// as stored), so comparing with <c>LocalizationManager.Instance["Completed"]</c> works in any language.
    /// </summary>
    public string Status
    {
        get => LocalizationManager.Instance[_statusKey];
        set
        {
            if (_statusKey == value) return;
            _statusKey = value;
            OnPropertyChanged();
        }
    }

    partial void OnUrlChanged(string value) => OnPropertyChanged(nameof(Uri));
    partial void OnSavePathChanged(string value) => OnPropertyChanged(nameof(FileName));

    public void Update(DownloadProgress progress)
    {
        var now = DateTime.UtcNow;
        // The 1 ms floor keeps two samples taken in the same instant from dividing by zero.
        var seconds = Math.Max(0.001, (now - _lastSample).TotalSeconds);
        var finished = progress.State is "Completed" or "Paused" or "Error";
        // Example: 512000 new bytes over 0.5 s gives 1024000 B/s. A smaller Received than the
        // previous sample gives 0, not a negative speed.
        CurrentSpeedBytesPerSecond = finished ? 0 : (long)(Math.Max(0, progress.Received - _lastBytes) / seconds);
        _lastSample = now;
        _lastBytes = progress.Received;
        // A sample without a total keeps the total already known.
        SetProgress(progress.Received, progress.Total ?? TotalBytes, progress.State);
    }

    public void ApplyTorrentSwarmReport(TorrentProgressReport report)
    {
        _lastSample = DateTime.UtcNow;
        _lastBytes = report.Received;
        // The swarm's reported speed is shown as it is; only Completed and Paused set it to 0.
        CurrentSpeedBytesPerSecond = report.State is "Completed" or "Paused" ? 0 : report.DownloadSpeedBytesPerSecond;
        SetProgress(report.Received, report.Total ?? TotalBytes, report.State);
    }

    public DownloadProgress ToCoreProgress(TorrentProgressReport report) => new(report.Received, report.Total ?? TotalBytes, report.State);

    public void RefreshLanguage()
    {
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(SizeText));
    }

    public static string FormatBytes(long bytes) => FamilyAndShariaGuardService.ToHumanReadableSize(bytes);

    private void SetProgress(long received, long? total, string state)
    {
        DownloadedBytes = received;
        TotalBytes = total;
        // Completed always shows 100, even with an unknown total. Otherwise, with no positive
        // total, the previous percentage stays. Example: 300 of 1200 gives 25.
        ProgressValue = state == "Completed" ? 100 : total is > 0 ? Math.Clamp(received * 100d / total.Value, 0, 100) : ProgressValue;
        Status = state;
        // These are plain properties set directly, so their notices are raised by hand.
        OnPropertyChanged(nameof(DownloadedBytes));
        OnPropertyChanged(nameof(TotalBytes));
        OnPropertyChanged(nameof(DownloadedText));
        OnPropertyChanged(nameof(SizeText));
    }
}
