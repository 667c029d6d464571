namespace LanmeTro.Downloader.Core;

/// <summary>How a download is fetched: plain HTTP(S) ranges, a stream playlist, or the external yt-dlp program.</summary>
public enum DownloadProtocol
{
    Http,
    Hls,
    Dash,
    YtDlpMedia
}

public sealed record DurableDownloadOptions
{
    /// <summary>Id of the stored download (<c>DownloadItemEntity.Id</c>) this transfer belongs to.</summary>
    public Guid ItemId { get; init; }
    public DownloadProtocol Protocol { get; init; } = DownloadProtocol.Http;
    /// <summary>Variant picked from an HLS master playlist: "best" (or empty), "worst", or a height such as "720p".</summary>
    public string? HlsQualitySelection { get; init; }
    /// <summary>Language of the HLS subtitle track saved beside the file (e.g. "en"); none when empty.</summary>
    public string? HlsSubtitleLanguage { get; init; }
    /// <summary>Subtitle languages yt-dlp writes, comma separated (e.g. "en,ar"); none when empty.</summary>
    public string? SubtitleLanguages { get; init; }
    /// <summary>When true, yt-dlp downloads the whole playlist a link belongs to, otherwise only the linked video.</summary>
    public bool YtDlpPlaylistMode { get; init; }
    /// <summary>When true, the external media downloader runs at low process priority.</summary>
    public bool BackgroundMode { get; init; }
    /// <summary>When true, the external media downloader fetches one fragment at a time.</summary>
    public bool PowerSaverMode { get; init; }
    public int Connections { get; init; } = 8;
    public int? SpeedLimitKbps { get; init; }
    public DuplicateFileMode DuplicateMode { get; init; } = DuplicateFileMode.ResumeExisting;
    public int? RetryCount { get; init; }
}
