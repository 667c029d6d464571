/*
 * Chooses the download speed cap for a given time: the smart limit inside its hourly window,
 * otherwise the manual global limit, and null when neither is positive.
 */
namespace LanmeTro.Downloader.Core;

public static class SpeedLimiterScheduleService
{
    public static int? GetEffectiveSpeedLimitKbps(DownloaderSettings settings, DateTime localNow)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return ResolveEffectiveSpeedLimitKbps(
            settings.GlobalSpeedLimitKbps,
            settings.SmartSpeedLimitEnabled,
            settings.SmartSpeedLimitKbps,
            settings.SmartSpeedStartHour,
            settings.SmartSpeedEndHour,
            localNow);
    }

    public static int? ResolveEffectiveSpeedLimitKbps(
        int? manualGlobalLimitKbps,
        bool smartScheduleEnabled,
        int? smartScheduleLimitKbps,
        int smartStartHour,
        int smartEndHour,
        DateTime? currentTime = null)
    {
        if (smartScheduleEnabled && smartScheduleLimitKbps is > 0)
        {
            var hour = (currentTime ?? DateTime.Now).Hour;
            var start = Math.Clamp(smartStartHour, 0, 23);
            var end = Math.Clamp(smartEndHour, 0, 23);
            // The window includes the start hour and excludes the end hour. With start 22 and end
            // 6 it wraps past midnight: hours 23 and 5 are inside, and 6 is not. Equal start and
            // end give an empty window.
            var inWindow = start <= end
                ? hour >= start && hour < end
                : hour >= start || hour < end;

            if (inWindow)
            {
                return smartScheduleLimitKbps;
            }
        }

        return manualGlobalLimitKbps is > 0 ? manualGlobalLimitKbps : null;
    }
}
