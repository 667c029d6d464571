// Stand-in for the MonoTorrent package (not served by any registry here): engine and torrent settings with their builders.
namespace MonoTorrent.Client;

/// <summary>Engine-wide settings. Rates are bytes per second; 0 means unlimited.</summary>
public sealed record EngineSettings(
    string CacheDirectory,
    bool AllowPortForwarding,
    bool AutoSaveLoadFastResume,
    int MaximumDownloadRate,
    int MaximumUploadRate);

public sealed class EngineSettingsBuilder
{
    public EngineSettingsBuilder()
    {
    }

    public EngineSettingsBuilder(EngineSettings settings)
    {
        CacheDirectory = settings.CacheDirectory;
        AllowPortForwarding = settings.AllowPortForwarding;
        AutoSaveLoadFastResume = settings.AutoSaveLoadFastResume;
        MaximumDownloadRate = settings.MaximumDownloadRate;
        MaximumUploadRate = settings.MaximumUploadRate;
    }

    public string CacheDirectory { get; set; } = string.Empty;
    public bool AllowPortForwarding { get; set; }
    public bool AutoSaveLoadFastResume { get; set; }
    public int MaximumDownloadRate { get; set; }
    public int MaximumUploadRate { get; set; }

    public EngineSettings ToSettings() =>
        new(CacheDirectory, AllowPortForwarding, AutoSaveLoadFastResume, MaximumDownloadRate, MaximumUploadRate);
}

/// <summary>Per-torrent settings. Rates are bytes per second; 0 means unlimited.</summary>
public sealed record TorrentSettings(int MaximumDownloadRate, int MaximumUploadRate);

public sealed class TorrentSettingsBuilder
{
    public TorrentSettingsBuilder()
    {
    }

    public TorrentSettingsBuilder(TorrentSettings settings)
    {
        MaximumDownloadRate = settings.MaximumDownloadRate;
        MaximumUploadRate = settings.MaximumUploadRate;
    }

    public int MaximumDownloadRate { get; set; }
    public int MaximumUploadRate { get; set; }

    public TorrentSettings ToSettings() => new(MaximumDownloadRate, MaximumUploadRate);
}
