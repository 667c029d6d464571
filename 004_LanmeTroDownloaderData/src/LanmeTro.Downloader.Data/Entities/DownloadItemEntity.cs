/*
 * Holds the stored state of one download, whether HTTP or torrent, with its queue placement,
 * progress counters and per-file segments.
 */
namespace LanmeTro.Downloader.Data;

using System;
using System.Collections.Generic;

public sealed class DownloadItemEntity
{
    public Guid Id { get; set; }
    public required string Url { get; set; }
    public string? Referer { get; set; }
    public string? UserAgent { get; set; }
    public required string SavePath { get; set; }   // final destination
    public required string TempFolder { get; set; } // temp folder
    public string? Description { get; set; }
    public string Category { get; set; } = "Compressed";
    public string QueueName { get; set; } = "Main queue";
    /// <summary>
    /// Status holds an enum member's name as text, so a new item starts as "Queued".
    /// </summary>
    public string Status { get; set; } = StoredDownloadStatus.Queued.ToString();
    /// <summary>
    /// TotalBytes is nullable, so an unknown size is kept apart from zero; DownloadedBytes starts
    /// at zero.
    /// </summary>
    public long? TotalBytes { get; set; }
    public long DownloadedBytes { get; set; }
    public bool ResumeCapability { get; set; }
    public int MaxConnections { get; set; } = 8; // per-file connection cap
    public int? SpeedLimitKbps { get; set; }
    public int QueueOrder { get; set; }
    public string? ETag { get; set; }
    public DateTimeOffset? LastModified { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// CreatedAt defaults to the UTC moment of construction unless an initializer sets it.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? CompletedAt { get; set; }

    public bool IsTorrent { get; set; }
    public string? TorrentInfoHash { get; set; }
    public string? TorrentMagnetUri { get; set; }
    public long UploadedBytes { get; set; }
    public int? SeedersCount { get; set; }
    public int? LeechersCount { get; set; }

    /// <summary>
    /// Segments starts as an empty list on a newly constructed item.
    /// </summary>
    public ICollection<DownloadSegmentEntity> Segments { get; set; } = new List<DownloadSegmentEntity>();
}
