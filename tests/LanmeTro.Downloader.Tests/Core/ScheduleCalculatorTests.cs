/*
 * Checks the schedule calculator's rule validation, the latest due start for a given moment, and
 * the retry times it offers inside the daily window. Rule builds every rule from the same start
 * date with a 09:00–17:00 window, a 4-hour repeat and 3 retries, unless a case overrides them.
 */
using LanmeTro.Downloader.Core.Scheduling;

namespace LanmeTro.Downloader.Tests.Core;

public class ScheduleCalculatorTests
{
    // 2026-03-02 is a Monday.
    private static ScheduleRule Rule(ScheduleFrequency frequency, string days = "", string start = "09:00", string stop = "17:00", int repeat = 4, int retries = 3) => new()
    {
        Frequency = frequency,
        StartDate = new DateOnly(2026, 3, 2),
        StartTime = TimeOnly.Parse(start),
        StopTime = TimeOnly.Parse(stop),
        RepeatEveryHours = repeat,
        RetryAttempts = retries,
        SelectedDays = days.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Enum.Parse<DayOfWeek>).ToList()
    };

    /// <summary>
    /// The refused cases are: Daily with no days selected, a stop time before the start time, a
    /// repeat of 0 hours, and 100 retries.
    /// </summary>
    [Theory]
    [InlineData(ScheduleFrequency.Daily, "Monday", "09:00", "17:00", 4, 3, true)]
    [InlineData(ScheduleFrequency.Daily, "", "09:00", "17:00", 4, 3, false)]
    [InlineData(ScheduleFrequency.OneTime, "", "17:00", "09:00", 1, 0, false)]
    [InlineData(ScheduleFrequency.OneTime, "", "09:00", "17:00", 0, 0, false)]
    [InlineData(ScheduleFrequency.OneTime, "", "09:00", "17:00", 1, 100, false)]
    public void Validate_accepts_or_refuses_rule(ScheduleFrequency frequency, string days, string start, string stop, int repeat, int retries, bool valid)
    {
        var rule = Rule(frequency, days, start, stop, repeat, retries);
        if (valid) ScheduleCalculator.Validate(rule);
        else Assert.ThrowsAny<ArgumentException>(() => ScheduleCalculator.Validate(rule));
    }

    [Theory]
    [InlineData(ScheduleFrequency.OneTime, "", "2026-03-02 08:59", null)]
    [InlineData(ScheduleFrequency.OneTime, "", "2026-03-05 10:00", "2026-03-02 09:00")]
    [InlineData(ScheduleFrequency.Daily, "Sunday,Monday,Tuesday,Wednesday,Thursday,Friday,Saturday", "2026-03-03 14:30", "2026-03-03 13:00")]
    [InlineData(ScheduleFrequency.Daily, "Sunday,Monday,Tuesday,Wednesday,Thursday,Friday,Saturday", "2026-03-03 08:00", "2026-03-02 13:00")]
    [InlineData(ScheduleFrequency.Daily, "Monday,Wednesday", "2026-03-03 10:00", "2026-03-02 13:00")]
    [InlineData(ScheduleFrequency.Daily, "Monday,Wednesday", "2026-03-04 09:00", "2026-03-04 09:00")]
    [InlineData(ScheduleFrequency.Daily, "Monday,Wednesday", "2026-03-01 10:00", null)]
    public void GetDueRun_returns_latest_scheduled_start(ScheduleFrequency frequency, string days, string now, string? expected)
    {
        // With a 4-hour repeat from 09:00, starts fall at 09:00 and 13:00. So Tuesday 14:30 gives
        // 13:00 that day, Tuesday 08:00 gives Monday's 13:00, a Monday/Wednesday rule on Tuesday
        // gives Monday 13:00, and times before the first start give null.
        var due = ScheduleCalculator.GetDueRun(Rule(frequency, days), DateTime.Parse(now));
        Assert.Equal(expected is null ? null : DateTime.Parse(expected), due);
    }

    [Theory]
    [InlineData("10:00", 2, "10:04")]
    [InlineData("10:00", 3, null)]
    [InlineData("16:59", 1, null)]
    public void GetNextRetry_backs_off_within_retries_and_window(string now, int retriesPerformed, string? expected)
    {
        var day = new DateTime(2026, 3, 2);
        // After 2 retries at 10:00 the next one is 10:04; after 3, the rule's limit, there is
        // none; and at 16:59 there is none, because the window closes at 17:00.
        var retry = ScheduleCalculator.GetNextRetry(Rule(ScheduleFrequency.Daily, "Monday"), day + TimeSpan.Parse(now), retriesPerformed);
        Assert.Equal(expected is null ? null : day + TimeSpan.Parse(expected), retry);
    }
}
