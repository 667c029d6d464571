using LanmeTro.Downloader.Data;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Cumulative bandwidth analysis of the stored history (completed downloads + progress from <see cref="DownloadItemEntity.DownloadedBytes"/>).
/// </summary>
public static class BandwidthAnalyticsService
{
    public static BandwidthAnalyticsSummary ComputeSummary(
        IEnumerable<DownloadItemEntity> items,
        DateTimeOffset? referenceNow = null)
    {
        ArgumentNullException.ThrowIfNull(items);

        var now = referenceNow ?? DateTimeOffset.UtcNow;
        var todayStart = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero);
        var from7 = now.AddDays(-7);
        var from30 = now.AddDays(-30);

        var list = items.ToList();
        long bytesToday = 0, bytesLast7Days = 0, bytesLast30Days = 0, bytesAllTime = 0;
        var completed = 0;
        var unfinished = 0;

        var catMap = new Dictionary<string, (int Count, long Bytes)>(StringComparer.OrdinalIgnoreCase);

        foreach (var it in list)
        {
            var bytes = Math.Max(0L, it.DownloadedBytes);
            if (it.Status.Equals(StoredDownloadStatus.Completed.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                completed++;
                bytes = Math.Max(bytes, it.TotalBytes ?? 0L);
            }
            else
            {
                unfinished++;
            }

            bytesAllTime += bytes;

            if (it.CreatedAt >= todayStart)
            {
                bytesToday += bytes;
            }

            if (it.CreatedAt >= from7)
            {
                bytesLast7Days += bytes;
            }

            if (it.CreatedAt >= from30)
            {
                bytesLast30Days += bytes;
            }

            var key = string.IsNullOrWhiteSpace(it.Category) ? "General" : it.Category!;
            if (catMap.TryGetValue(key, out var cur))
            {
                catMap[key] = (cur.Count + 1, cur.Bytes + bytes);
            }
            else
            {
                catMap[key] = (1, bytes);
            }
        }

        var breakdown = catMap
            .OrderByDescending(kv => kv.Value.Bytes)
            .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv => new CategoryBandwidthStat(
                kv.Key,
                kv.Value.Count,
                kv.Value.Bytes,
                bytesAllTime > 0 ? Math.Round(kv.Value.Bytes * 100.0 / bytesAllTime, 1) : 0))
            .ToList();

        return new BandwidthAnalyticsSummary(
            bytesToday,
            bytesLast7Days,
            bytesLast30Days,
            bytesAllTime,
            list.Count,
            completed,
            unfinished,
            breakdown);
    }

    /// <summary>
    /// Returns the speed cap (KB/s) of the <see cref="DownloaderSettings"/>, taking the schedule into account.
    /// </summary>
    public static int? GetEffectiveSpeedLimitKbps(DownloaderSettings settings, DateTime localNow)
    {
        return SpeedLimiterScheduleService.GetEffectiveSpeedLimitKbps(settings, localNow);
    }
}
