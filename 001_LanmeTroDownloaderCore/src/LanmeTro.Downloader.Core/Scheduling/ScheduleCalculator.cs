namespace LanmeTro.Downloader.Core.Scheduling;

/// <summary>
/// Checks schedule rules and works out when a scheduled queue is due and when a failed run is retried.
/// </summary>
public static class ScheduleCalculator
{
    /// <summary>Longest pause, in minutes, between two retries of a queue run (the pause doubles from one minute).</summary>
    private const int MaxRetryDelayMinutes = 60;

    /// <summary>
    /// Throws an <see cref="ArgumentException"/> describing the first problem of a rule that cannot be scheduled.
    /// </summary>
    public static void Validate(ScheduleRule rule)
    {
        if (rule.RepeatEveryHours is < 1 or > 24)
            throw new ArgumentOutOfRangeException(nameof(rule), rule.RepeatEveryHours, "The repeat interval must be between 1 and 24 hours.");
        if (rule.RetryAttempts is < 0 or > 99)
            throw new ArgumentOutOfRangeException(nameof(rule), rule.RetryAttempts, "The retry count must be between 0 and 99.");
        if (rule.StopTime <= rule.StartTime)
            throw new ArgumentException("The stop time must be later than the start time.", nameof(rule));
        if (rule.Frequency == ScheduleFrequency.Daily && (rule.SelectedDays is null || rule.SelectedDays.Count == 0))
            throw new ArgumentException("A daily schedule needs at least one selected day.", nameof(rule));
    }

    /// <summary>
    /// Returns the latest scheduled start at or before <paramref name="now"/>, or null when none has come yet.
    /// A one-time rule starts once; a daily rule starts at <see cref="ScheduleRule.StartTime"/> on each selected day
    /// and again every <see cref="ScheduleRule.RepeatEveryHours"/> hours while before <see cref="ScheduleRule.StopTime"/>.
    /// </summary>
    public static DateTime? GetDueRun(ScheduleRule rule, DateTime now)
    {
        if (rule.Frequency == ScheduleFrequency.OneTime)
        {
            var run = rule.StartDate.ToDateTime(rule.StartTime);
            return run <= now ? run : null;
        }

        var today = DateOnly.FromDateTime(now);
        var step = TimeSpan.FromHours(Math.Max(1, rule.RepeatEveryHours));
        for (var day = today; day >= rule.StartDate && day > today.AddDays(-7); day = day.AddDays(-1))
        {
            if (rule.SelectedDays?.Contains(day.DayOfWeek) != true) continue;
            DateTime? latest = null;
            for (var time = rule.StartTime.ToTimeSpan(); time < rule.StopTime.ToTimeSpan(); time += step)
            {
                var run = day.ToDateTime(TimeOnly.MinValue) + time;
                if (run > now) break;
                latest = run;
            }
            if (latest is not null) return latest;
        }
        return null;
    }

    /// <summary>
    /// Returns when the queue retries after <paramref name="retriesPerformed"/> retries (1, 2, 4 … minutes, at most an hour),
    /// or null when the rule allows no more retries or the retry would fall after the day's stop time.
    /// </summary>
    public static DateTime? GetNextRetry(ScheduleRule rule, DateTime now, int retriesPerformed)
    {
        if (retriesPerformed < 0 || retriesPerformed >= rule.RetryAttempts) return null;
        var retry = now.AddMinutes(Math.Min(MaxRetryDelayMinutes, 1 << Math.Min(retriesPerformed, 6)));
        return retry.Date == now.Date && TimeOnly.FromDateTime(retry) <= rule.StopTime ? retry : null;
    }
}
