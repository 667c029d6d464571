namespace LanmeTro.Downloader.Core;

/// <summary>
/// Summary of the bandwidth traffic analysis.
/// </summary>
public sealed record BandwidthAnalyticsSummary(
    long BytesToday,
    long BytesLast7Days,
    long BytesLast30Days,
    long BytesAllTime,
    int TotalFiles,
    int CompletedFiles,
    int UnfinishedFiles,
    IReadOnlyList<CategoryBandwidthStat> CategoryBreakdown);
