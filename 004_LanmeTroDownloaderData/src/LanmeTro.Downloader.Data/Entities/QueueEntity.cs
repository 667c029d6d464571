/*
 * Describes a download queue with its simultaneous-download cap, defaulting to four, plus optional
 * schedule JSON, post action and ordering.
 */
namespace LanmeTro.Downloader.Data;

using System;

public sealed class QueueEntity
{
    public Guid Id { get; set; }
    public required string Name { get; set; }
    public bool IsMain { get; set; }
    public bool IsSync { get; set; }
    public int MaxSimultaneous { get; set; } = 4;

    public string? ScheduleJson { get; set; }

    public string? PostAction { get; set; }

    public int Order { get; set; }
}
