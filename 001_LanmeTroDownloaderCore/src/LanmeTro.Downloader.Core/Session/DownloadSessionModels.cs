using System;
using System.Collections.Generic;

namespace LanmeTro.Downloader.Core;

/// <summary>Request configuration for starting or queueing a download.</summary>
public sealed record DownloadRequest(
    Uri Address,
    string Destination,
    int Connections = 0,
    string? Referer = null,
    string? UserAgent = null,
    IReadOnlyDictionary<string, string>? Headers = null)
{
    /// <summary>Category this download belongs to.</summary>
    public string Category { get; init; } = "Compressed";

    /// <summary>User-supplied note attached to the download entry.</summary>
    public string Description { get; init; } = "";

    /// <summary>Target queue / work-schedule group name.</summary>
    public string QueueName { get; init; } = "Main queue";

    /// <summary>
    /// Additional mirror/sub-file host URLs used for segmented parallel downloading.
    /// </summary>
    public IReadOnlyList<Uri>? MirrorAddresses { get; init; }
}

/// <summary>Represents live progress snapshot of an ongoing HTTP download.</summary>
public sealed record DownloadProgress(long Received, long? Total, string State)
{
    /// <summary>Approximate percentage complete (0.0 - 100.0), or null when total size is unknown.</summary>
    public double? Percent => Total is > 0 ? Math.Clamp(Received * 100d / Total.Value, 0, 100) : null;
}
