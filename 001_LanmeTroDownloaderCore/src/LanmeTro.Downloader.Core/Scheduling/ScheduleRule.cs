namespace LanmeTro.Downloader.Core.Scheduling;

/// <summary>How often a scheduled queue starts (scheduler list order).</summary>
public enum ScheduleFrequency
{
    /// <summary>A single run at <see cref="ScheduleRule.StartDate"/> and <see cref="ScheduleRule.StartTime"/>.</summary>
    OneTime,

    /// <summary>Runs on each of <see cref="ScheduleRule.SelectedDays"/> from <see cref="ScheduleRule.StartDate"/> on.</summary>
    Daily
}

/// <summary>What happens when a scheduled queue has finished all its files.</summary>
public enum PostCompletionAction
{
    None,
    ExitApp,
    Shutdown,
    Restart,
    Sleep,
    Hibernate
}

/// <summary>
/// Start/stop schedule of one download queue, stored as JSON in <c>QueueEntity.ScheduleJson</c>.
/// </summary>
public sealed class ScheduleRule
{
    public ScheduleFrequency Frequency { get; set; }

    /// <summary>The day of a one-time run, or the first day of a daily schedule.</summary>
    public DateOnly StartDate { get; set; }

    /// <summary>Time of day the queue starts.</summary>
    public TimeOnly StartTime { get; set; }

    /// <summary>Time of day a running scheduled queue is stopped.</summary>
    public TimeOnly StopTime { get; set; }

    /// <summary>For a daily schedule, the queue starts again every this many hours until <see cref="StopTime"/>.</summary>
    public int RepeatEveryHours { get; set; } = 1;

    /// <summary>How many times the queue retries its unfinished files after a run.</summary>
    public int RetryAttempts { get; set; }

    public PostCompletionAction PostCompletionAction { get; set; }

    /// <summary>Days of the week on which a daily schedule runs.</summary>
    public List<DayOfWeek> SelectedDays { get; set; } = [];
}
