using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using MonoTorrent;
using MonoTorrent.Client;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Immutable view of the most recent torrent transfer counters: bytes, state, speeds and peer counts.
/// </summary>
public sealed record TorrentProgressReport(
    long Received,
    long? Total,
    string State,
    long UploadedBytes,
    long DownloadSpeedBytesPerSecond,
    long UploadSpeedBytesPerSecond,
    int Seeds,
    int Leechers,
    string? InfoHash = null)
{
    /// <summary>
    /// Null when Total is unknown or zero, and clamped to 0..100 so overshoot shows 100; 512 of
    /// 2048 gives 25.
    /// </summary>
    public double? Percent => Total is > 0 ? Math.Clamp((Received * 100.0) / Total.Value, 0, 100) : null;
    /// <summary>
    /// Keeps only bytes and state; speeds and peer counts are dropped.
    /// </summary>
    public DownloadProgress ToDownloadProgress() => new(Received, Total, State);
}
