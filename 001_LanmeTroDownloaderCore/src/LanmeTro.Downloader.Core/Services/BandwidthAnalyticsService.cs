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
        long b1 = 0, b7 = 0, b30 = 0, bAll = 0;
        var completed = 0;
        var unfinished = 0;

        var catMap = new Dictionary<string, (int C, long B)>(StringComparer.OrdinalIgnoreCase);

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

            bAll += bytes;

            if (it.CreatedAt >= todayStart)
            {
                b1 += bytes;
            }

            if (it.CreatedAt >= from7)
            {
                b7 += bytes;
            }

            if (it.CreatedAt >= from30)
            {
                b30 += bytes;
            }

            var key = string.IsNullOrWhiteSpace(it.Category) ? "General" : it.Category!;
            if (catMap.TryGetValue(key, out var cur))
            {
                catMap[key] = (cur.C + 1, cur.B + bytes);
            }
            else
            {
                catMap[key] = (1, bytes);
            }
        }

        var breakdown = catMap
            .OrderByDescending(kv => kv.Value.B)
            .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv => new CategoryBandwidthStat(
                kv.Key,
                kv.Value.C,
                kv.Value.B,
                bAll > 0 ? Math.Round(kv.Value.B * 100.0 / bAll, 1) : 0))
            .ToList();

        return new BandwidthAnalyticsSummary(
            b1,
            b7,
            b30,
            bAll,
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
