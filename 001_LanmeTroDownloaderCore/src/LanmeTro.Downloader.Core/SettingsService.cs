/*
 * Keeps the downloader's settings in a JSON file, by default settings.json in the data directory.
 * LoadAsync reads and normalizes the file; when the file does not exist it writes a new default
 * object through SaveAsync and returns that object. Every save goes through Validate first and is
 * then written, one save at a time, to a .tmp file that replaces the real file only after
 * serialization finishes. Validate clamps or caps some out-of-range values and throws on others,
 * so a bad file can make loading fail.
 */
using System.Text.Json;
using LanmeTro.Downloader.Data;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Loads, validates, and persists local application settings.
/// </summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Lets only one save at a time use the shared .tmp path; LoadAsync does not take it.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    public string SettingsPath { get; }

    public SettingsService(string? settingsPath = null)
    {
        SettingsPath = settingsPath ?? Path.Combine(DownloaderDbContextFactory.DefaultDataDirectory, "settings.json");
    }

    public async Task<DownloaderSettings> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(SettingsPath))
        {
            var defaults = new DownloaderSettings();
            await SaveAsync(defaults, ct).ConfigureAwait(false);
            return defaults;
        }

        await using var stream = File.OpenRead(SettingsPath);
        // A file that holds JSON null yields a new default object, which still goes through
        // Validate.
        return Validate(await JsonSerializer.DeserializeAsync<DownloaderSettings>(stream, JsonOptions, ct) ?? new());
    }

    public async Task SaveAsync(DownloaderSettings settings, CancellationToken ct = default)
    {
        // Validation runs before the gate, so bad settings throw without waiting on another save.
        settings = Validate(settings);
        await _saveGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(SettingsPath))!);
            var temporary = SettingsPath + ".tmp";
            await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
                await JsonSerializer.SerializeAsync(stream, settings, JsonOptions, ct);
            // The real file is replaced only after serialization completes, so a failure before
            // this leaves the old file untouched.
            File.Move(temporary, SettingsPath, true);
        }
        finally
        {
            _saveGate.Release();
        }
    }

    private static DownloaderSettings Validate(DownloaderSettings value)
    {
        if (value.DefaultConnections is < 1 or > 32)
            throw new ArgumentOutOfRangeException(nameof(DownloaderSettings.DefaultConnections));
        // With the high-count flag off, a value such as 20 is capped to 16 rather than rejected.
        if (!value.AllowHighConnectionCountUpTo32 && value.DefaultConnections > 16)
            value = value with { DefaultConnections = 16 };
        if (value.MaxConnectionsPerHost is < 1 or > 32)
            value = value with { MaxConnectionsPerHost = Math.Clamp(value.MaxConnectionsPerHost, 1, 32) };
        if (value.MaxSyncBackupsToKeep is < 0 or > 50)
            value = value with { MaxSyncBackupsToKeep = Math.Clamp(value.MaxSyncBackupsToKeep, 0, 50) };
        if (value.LowBatteryThresholdPercent is < 5 or > 95)
            value = value with { LowBatteryThresholdPercent = Math.Clamp(value.LowBatteryThresholdPercent, 5, 95) };
        if (value.MinimumSegmentBytes < 262_144L)
            throw new ArgumentOutOfRangeException(nameof(DownloaderSettings.MinimumSegmentBytes));
        if (value.RetryCount is < 0 or > 30)
            throw new ArgumentOutOfRangeException(nameof(DownloaderSettings.RetryCount));
        if (value.RetryDelayMilliseconds is < 0 or > 60_000)
            throw new ArgumentOutOfRangeException(nameof(DownloaderSettings.RetryDelayMilliseconds));
        if (value.GlobalSpeedLimitKbps is <= 0)
            throw new ArgumentOutOfRangeException(nameof(DownloaderSettings.GlobalSpeedLimitKbps));
        if (value.SynchronizationIntervalMinutes is < 5 or > 1440)
            throw new ArgumentOutOfRangeException(nameof(DownloaderSettings.SynchronizationIntervalMinutes));
        if (string.IsNullOrWhiteSpace(value.TemporaryDirectory))
            throw new ArgumentException("Temporary directory must be set.", nameof(DownloaderSettings.TemporaryDirectory));
        if (string.IsNullOrWhiteSpace(value.MonitoredExtensions))
            throw new ArgumentException("At least one monitored extension must be configured.", nameof(DownloaderSettings.MonitoredExtensions));

        // The dictionaries are copied into case-insensitive ones, and a null dictionary becomes
        // empty; the copy throws if two keys differ only by case. Extensions are split on
        // whitespace, stripped of leading dots, lowercased and deduplicated, so ".MP4 mp4  zip"
        // becomes "mp4 zip".
        return value with
        {
            TemporaryDirectory = Path.GetFullPath(value.TemporaryDirectory),
            CategoryPaths = new Dictionary<string, string>(value.CategoryPaths ?? new(), StringComparer.OrdinalIgnoreCase),
            CategoryExtensionRules = new Dictionary<string, string>(value.CategoryExtensionRules ?? new(), StringComparer.OrdinalIgnoreCase),
            ServerSpeedLimits = new Dictionary<string, int>(value.ServerSpeedLimits ?? new(), StringComparer.OrdinalIgnoreCase),
            DnsOverHttpsProvider = string.IsNullOrWhiteSpace(value.DnsOverHttpsProvider) ? "Cloudflare" : value.DnsOverHttpsProvider,
            MonitoredExtensions = string.Join(' ',
                value.MonitoredExtensions.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.TrimStart('.').ToLowerInvariant()).Distinct(StringComparer.OrdinalIgnoreCase))
        };
    }
}
