/*
 * Stores a grabber project's name, start URL and settings as a JSON string defaulting to an empty
 * object.
 */
namespace LanmeTro.Downloader.Data;

using System;

public sealed class GrabberProjectEntity
{
    public Guid Id { get; set; }
    public required string Name { get; set; }
    public required string StartUrl { get; set; }
    public string SettingsJson { get; set; } = "{}";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
