using System;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Represents a discovered HLS Multi-Bitrate Adaptive Stream variant.
/// </summary>
public sealed record HlsVariantStream(
    Uri Uri,
    int Bandwidth,
    string Resolution);

/// <summary>
/// Represents the aggregate outcomes of a completed HLS segment stream download.
/// </summary>
public sealed record HlsDownloadResult(
    string DestinationPath,
    long TotalBytes,
    int SegmentCount,
    TimeSpan Elapsed,
    string Sha256Hex);
