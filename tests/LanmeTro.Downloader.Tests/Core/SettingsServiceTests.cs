/*
 * Round-trips settings through SettingsService in a temporary folder. It checks that a save
 * followed by a fresh load gives back normalised values, and that an out-of-range value is refused
 * before anything is written. Each test instance gets its own folder, which Dispose deletes with
 * its contents.
 */
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public sealed class SettingsServiceTests : IDisposable
{
    /// <summary>
    /// This is created per test instance, since xUnit builds a new class instance for each test, so
    /// tests never share a settings file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lanmetro-settings-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task Saved_settings_load_back_normalised()
    {
        var service = new SettingsService(Path.Combine(_folder, "sub", "settings.json"));
        // Neither the settings file nor its "sub" folder exists yet, and the assertion below
        // expects LoadAsync to create them while returning defaults.
        var defaults = await service.LoadAsync();
        Assert.True(File.Exists(service.SettingsPath));

        // Each value here is either accepted and normalised or replaced. 24 connections come back
        // as 16, a threshold of 1 as 5, and 99 connections per host as 32. The "x/.." path
        // collapses to the tmp folder, ".MP4 mp4  zip" becomes "mp4 zip", and a blank provider
        // falls back to the default one.
        await service.SaveAsync(defaults with
        {
            DefaultConnections = 24,
            LowBatteryThresholdPercent = 1,
            MaxConnectionsPerHost = 99,
            TemporaryDirectory = Path.Combine(_folder, "x", "..", "tmp"),
            MonitoredExtensions = ".MP4 mp4  zip",
            DnsOverHttpsProvider = " ",
            CategoryExtensionRules = new() { ["mkv"] = "Anime" },
            SmartSpeedLimitEnabled = true
        });
        // A second service instance reads the file from disk, so no value can come from state held
        // by the first.
        var loaded = await new SettingsService(service.SettingsPath).LoadAsync();

        Assert.Equal((16, 5, 32, Path.Combine(_folder, "tmp"), "mp4 zip", "Cloudflare", true),
            (loaded.DefaultConnections, loaded.LowBatteryThresholdPercent, loaded.MaxConnectionsPerHost, loaded.TemporaryDirectory,
             loaded.MonitoredExtensions, loaded.DnsOverHttpsProvider, loaded.SmartSpeedLimitEnabled));
        // The rule was saved under "mkv" and is looked up as "MKV", so the loaded dictionary must
        // match keys case-insensitively.
        Assert.Equal("Anime", loaded.CategoryExtensionRules["MKV"]);
        // The save is expected to leave no ".tmp" sibling file behind once it finishes.
        Assert.False(File.Exists(service.SettingsPath + ".tmp"));
    }

    [Theory]
    [InlineData(nameof(DownloaderSettings.DefaultConnections))]
    [InlineData(nameof(DownloaderSettings.MinimumSegmentBytes))]
    [InlineData(nameof(DownloaderSettings.RetryCount))]
    [InlineData(nameof(DownloaderSettings.RetryDelayMilliseconds))]
    [InlineData(nameof(DownloaderSettings.GlobalSpeedLimitKbps))]
    [InlineData(nameof(DownloaderSettings.SynchronizationIntervalMinutes))]
    [InlineData(nameof(DownloaderSettings.TemporaryDirectory))]
    [InlineData(nameof(DownloaderSettings.MonitoredExtensions))]
    public async Task SaveAsync_refuses_an_out_of_range_setting(string name)
    {
        var service = new SettingsService(Path.Combine(_folder, "settings.json"));
        // Each case sets one property just outside its accepted range, for example 33 connections
        // or a 4-minute interval. The rest stay at their defaults, so only that property can
        // trigger the error.
        var settings = name switch
        {
            nameof(DownloaderSettings.DefaultConnections) => new DownloaderSettings { DefaultConnections = 33 },
            nameof(DownloaderSettings.MinimumSegmentBytes) => new DownloaderSettings { MinimumSegmentBytes = 1000 },
            nameof(DownloaderSettings.RetryCount) => new DownloaderSettings { RetryCount = 31 },
            nameof(DownloaderSettings.RetryDelayMilliseconds) => new DownloaderSettings { RetryDelayMilliseconds = -1 },
            nameof(DownloaderSettings.GlobalSpeedLimitKbps) => new DownloaderSettings { GlobalSpeedLimitKbps = 0 },
            nameof(DownloaderSettings.SynchronizationIntervalMinutes) => new DownloaderSettings { SynchronizationIntervalMinutes = 4 },
            nameof(DownloaderSettings.TemporaryDirectory) => new DownloaderSettings { TemporaryDirectory = " " },
            _ => new DownloaderSettings { MonitoredExtensions = "" }
        };

        var error = await Assert.ThrowsAnyAsync<ArgumentException>(() => service.SaveAsync(settings));

        // ParamName must be the property's name, which ties the error to the field that caused it.
        Assert.Equal(name, error.ParamName);
        // LoadAsync is never called here, so the absence of the file shows the refused save wrote
        // nothing.
        Assert.False(File.Exists(service.SettingsPath));
    }
}
