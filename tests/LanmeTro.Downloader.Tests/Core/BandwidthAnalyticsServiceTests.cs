using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.Data;

namespace LanmeTro.Downloader.Tests.Core;

public class BandwidthAnalyticsServiceTests
{
    private static readonly DateTimeOffset Now = new(2024, 5, 10, 12, 0, 0, TimeSpan.Zero);

    private static DownloadItemEntity Item(StoredDownloadStatus status, string category, long downloaded, long? total, double daysAgo) => new()
    {
        Url = "https://files.example/x", SavePath = "/dl/x", TempFolder = "/tmp/x",
        Status = status.ToString(), Category = category, DownloadedBytes = downloaded, TotalBytes = total, CreatedAt = Now.AddDays(-daysAgo)
    };

    [Fact]
    public void ComputeSummary_adds_bytes_by_period_and_category()
    {
        var items = new[]
        {
            Item(StoredDownloadStatus.Completed, "Video", 100, 1000, 0.05),
            Item(StoredDownloadStatus.Downloading, "video", 300, 1000, 3),
            Item(StoredDownloadStatus.Paused, " ", 200, null, 20),
            Item(StoredDownloadStatus.Completed, "Music", 500, null, 40),
            Item(StoredDownloadStatus.Queued, "Documents", -5, 10, 0)
        };

        var summary = BandwidthAnalyticsService.ComputeSummary(items, Now);

        Assert.Equal((1000L, 1300L, 1500L, 2000L, 5, 2, 3),
            (summary.BytesToday, summary.BytesLast7Days, summary.BytesLast30Days, summary.BytesAllTime, summary.TotalFiles, summary.CompletedFiles, summary.UnfinishedFiles));
        Assert.Equal(
            [new("Video", 2, 1300, 65), new("Music", 1, 500, 25), new("General", 1, 200, 10), new CategoryBandwidthStat("Documents", 1, 0, 0)],
            summary.CategoryBreakdown);
        Assert.Empty(BandwidthAnalyticsService.ComputeSummary([]).CategoryBreakdown);
    }

    [Theory]
    [InlineData(300, false, 512, 9, 17, 10, 300)]
    [InlineData(300, true, 512, 9, 17, 9, 512)]
    [InlineData(300, true, 512, 9, 17, 17, 300)]
    [InlineData(null, true, 256, 22, 6, 23, 256)]
    [InlineData(null, true, 256, 22, 6, 6, null)]
    [InlineData(300, true, 0, 0, 23, 12, 300)]
    public void Speed_limit_follows_the_smart_window_then_the_global_limit(int? global, bool smart, int smartKbps, int start, int end, int hour, int? expected)
    {
        var settings = new DownloaderSettings
        {
            GlobalSpeedLimitKbps = global, SmartSpeedLimitEnabled = smart, SmartSpeedLimitKbps = smartKbps, SmartSpeedStartHour = start, SmartSpeedEndHour = end
        };

        Assert.Equal(expected, BandwidthAnalyticsService.GetEffectiveSpeedLimitKbps(settings, new DateTime(2024, 5, 10, hour, 30, 0)));
    }
}
