using System;
using System.Collections.Generic;

namespace LanmeTro.Downloader.Core;

public sealed record DownloaderSettings
{
    public string TemporaryDirectory { get; init; } =
        System.IO.Path.Combine(LanmeTro.Downloader.Data.DownloaderDbContextFactory.DefaultDataDirectory, "DwnlData");

    /// <summary>
    /// Default number of parallel connections the downloader uses for a fresh transfer.
    /// </summary>
    public int DefaultConnections { get; init; } = 8;

    /// <summary>
    /// When true, the connection ceiling is raised from 16 to 32.
    /// </summary>
    public bool AllowHighConnectionCountUpTo32 { get; init; }

    /// <summary>
    /// Application-wide ceiling on concurrent connections per host (server).
    /// </summary>
    public int MaxConnectionsPerHost { get; init; } = 8;

    public long MinimumSegmentBytes { get; init; } = 256 * 1024;
    public int RetryCount { get; init; } = 5;
    public int RetryDelayMilliseconds { get; init; } = 750;
    public int? GlobalSpeedLimitKbps { get; init; }
    public bool FlushCheckpointsToDisk { get; init; } = true;
    public string Language { get; init; } = "en";
    public Dictionary<string, string> CategoryPaths { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> CategoryExtensionRules { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Optional per-host speed limits expressed in KB/s, keyed by host name. Empty by default.
    /// </summary>
    public Dictionary<string, int> ServerSpeedLimits { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    public bool ShowDownloadCompleteDialog { get; init; } = true;

    /// <summary>
    /// When true, closing the main window minimises the application to the system tray instead of shutting it down.
    /// </summary>
    public bool MinimizeToTrayOnClose { get; init; } = true;

    /// <summary>
    /// When true, the clipboard is watched for copied download links.
    /// </summary>
    public bool ClipboardMonitorEnabled { get; init; } = true;

    /// <summary>
    /// When true, the drop target is shown when the application starts.
    /// </summary>
    public bool ShowDropTargetOnStartup { get; init; } = true;

    /// <summary>
    /// How many minutes pass between synchronization checks.
    /// </summary>
    public int SynchronizationIntervalMinutes { get; init; } = 60;

    /// <summary>
    /// Maximum number of synchronization backups retained.
    /// </summary>
    public int MaxSyncBackupsToKeep { get; init; } = 2;

    /// <summary>
    /// Space-separated list of file extensions the clipboard monitor considers "download-like".
    /// </summary>
    public string MonitoredExtensions { get; init; } =
        "3gp 7z aac ace aif arj asf avi bin bz2 exe gz gzip img iso lzh m4a m4v mkv mov mp3 mp4 mpa mpe "
        + "mpeg mpg msi msu ogg ogv pdf rar rm rmvb tar tif tiff wav wma wmv zip";

    public bool DarkThemeEnabled { get; init; } = true;

    /// <summary>
    /// When true, a finished download is scanned with Microsoft Defender.
    /// </summary>
    public bool ScanWithDefenderOnComplete { get; init; } = true;

    /// <summary>
    /// When true, completed ZIP archives are extracted after the download finishes.
    /// </summary>
    public bool AutoExtractZipOnComplete { get; init; } = true;

    /// <summary>
    /// Maximum number of file/directory entries allowed when extracting a ZIP.
    /// </summary>
    public int MaxZipEntries { get; init; } = 2_000;

    /// <summary>
    /// Maximum total uncompressed size (in bytes) allowed when extracting a ZIP.
    /// </summary>
    public long MaxZipUncompressedBytes { get; init; } = 2_147_483_648;

    /// <summary>
    /// Maximum compression ratio allowed for ZIP entries, used to spot likely zip bombs.
    /// </summary>
    public double MaxZipCompressionRatio { get; init; } = 100;

    public bool PlaySoundOnComplete { get; init; } = true;

    public string? ProxyAddress { get; init; }
    public string? ProxyUsername { get; init; }

    /// <summary>
    /// Connection ceiling: 32 when high connection counts are allowed, otherwise 16.
    /// </summary>
    public int EffectiveMaxConnectionsCeiling => AllowHighConnectionCountUpTo32 ? 32 : 16;

    // ---- Download engine: segment plan and media (HLS / yt-dlp) downloads ----
    /// <summary>Plans the initial byte ranges of a fresh segmented download.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DynamicSegmentPlanner SegmentPlanner { get; init; } = new();
    /// <summary>Path of the yt-dlp program; when empty, <c>yt-dlp</c> is looked up on PATH.</summary>
    public string? YtDlpPath { get; init; }
    /// <summary>Path of ffmpeg (or its folder) handed to yt-dlp; when empty, yt-dlp finds it itself.</summary>
    public string? FfmpegPath { get; init; }
    /// <summary>Netscape-format cookie file handed to yt-dlp.</summary>
    public string? CookieFilePath { get; init; }
    /// <summary>Browser whose cookies yt-dlp reads (e.g. "firefox", "chrome").</summary>
    public string? BrowserCookieSource { get; init; }
    public bool EmbedMetadata { get; init; }
    public bool EmbedChapters { get; init; }
    public bool WriteThumbnail { get; init; }
    /// <summary>When true, the user is notified when a media download finishes.</summary>
    public bool SendNotifications { get; init; }
    /// <summary>YouTube player client yt-dlp uses (e.g. "web", "android"); yt-dlp's choice when empty.</summary>
    public string? YouTubeClient { get; init; }
    /// <summary>When true, media download progress is also taken from the growing file, for stages yt-dlp reports no progress for.</summary>
    public bool UseYtDlpChangedPoll { get; init; }

    // ---- Reliability & security feature settings ----
    /// <summary>When true, throttle the speed by <see cref="SmartSpeedLimitKbps"/> between the configured start and end hours.</summary>
    public bool SmartSpeedLimitEnabled { get; init; }
    /// <summary>Speed cap (KB/s) applied while the smart speed-limit window is active.</summary>
    public int SmartSpeedLimitKbps { get; init; } = 512;
    /// <summary>Hour (0–23) at which the smart speed-limit window begins.</summary>
    public int SmartSpeedStartHour { get; init; } = 9;
    /// <summary>Hour (0–23) at which the smart speed-limit window ends.</summary>
    public int SmartSpeedEndHour { get; init; } = 17;

    /// <summary>When true, write a SHA-256 sidecar file beside the saved artifact.</summary>
    public bool GenerateSha256SidecarOnComplete { get; init; }
    /// <summary>When true, route outbound HTTP traffic through the configured DNS-over-HTTPS provider.</summary>
    public bool EnableDnsOverHttps { get; init; }
    /// <summary>Name of the active DoH provider, such as "Cloudflare" or "Google".</summary>
    public string DnsOverHttpsProvider { get; init; } = "Cloudflare";
    /// <summary>Custom RFC 8484 DoH endpoint URL.</summary>
    public string? CustomDnsOverHttpsEndpoint { get; init; }

    /// <summary>Optional endpoint that is notified when a download completes.</summary>
    public string? CompletionWebhookUrl { get; init; }

    /// <summary>Optional Authorization header value (e.g. "Bearer …") sent with the completion webhook.</summary>
    public string? CompletionWebhookAuthorizationHeader { get; init; }

    /// <summary>When true, warn before queueing an artifact already present in history.</summary>
    public bool WarnOnDuplicateDownloads { get; init; } = true;

    /// <summary>When true, downloads are held while the connection is metered.</summary>
    public bool PauseOnMeteredNetwork { get; init; } = true;

    /// <summary>Controls how downloads behave on a metered network.</summary>
    public MeteredNetworkBehaviorMode MeteredNetworkMode { get; init; } = MeteredNetworkBehaviorMode.Pause;

    /// <summary>When true, treat the current network adapter as metered even if the OS does not report it.</summary>
    public bool TreatCurrentNetworkAsMetered { get; init; }

    /// <summary>Controls whether downloads stay in the selected category or move into a file-type subfolder.</summary>
    public SubfolderOrganizationMode SubfolderOrganization { get; init; } = SubfolderOrganizationMode.None;

    /// <summary>When true, remote downloads receive the Windows Mark-of-the-Web zone identifier after saving.</summary>
    public bool ApplyMarkOfTheWeb { get; init; } = true;

    /// <summary>When true, the shell asks before opening executable files.</summary>
    public bool WarnBeforeOpeningExecutables { get; init; } = true;

    /// <summary>When true, newly started downloads are skipped while Windows is on battery below the configured threshold.</summary>
    public bool PauseOnLowBattery { get; init; } = true;

    /// <summary>Battery percentage that triggers low-battery queue holds.</summary>
    public int LowBatteryThresholdPercent { get; init; } = 20;

    /// <summary>When true, queue work resumes automatically after a network adapter transition.</summary>
    public bool AutoResumeOnNetworkReconnect { get; init; } = true;

    // ---- Family content shield ----
    /// <summary>
    /// When true, downloads that target adult-content domains are blocked.
    /// </summary>
    public bool EnableFamilyContentShield { get; init; } = true;

    /// <summary>
    /// When true, URLs on music / audio-streaming domains are blocked alongside the adult domains.
    /// </summary>
    public bool BlockMusicPlatforms { get; init; } = true;

    /// <summary>
    /// Hash of the parental-control PIN, or <c>null</c> when none has been set yet.
    /// </summary>
    public string? ParentalControlPinHash { get; init; }

    // ---- Quiet prayer mode ----
    public bool PrayerQuietModeEnabled { get; init; }
    public string PrayerQuietWindowsText { get; init; } =
        "04:45-05:15, 12:00-12:30, 15:15-15:45, 18:00-18:30, 19:30-20:00";

    /// <summary>When true, publisher SHA-256 URLs are verified after checksum success.</summary>
    public bool AutoVerifyRemoteChecksumSidecar { get; init; } = true;

    public PostDownloadPowerAction PostQueuePowerAction { get; init; }

    public DownloaderSettings() { }
}
