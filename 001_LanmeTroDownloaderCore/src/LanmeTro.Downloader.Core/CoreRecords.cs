namespace LanmeTro.Downloader.Core;

/// <summary>Last contact of the browser extension with the native messaging host.</summary>
public sealed record BrowserHandshakeStatus(DateTimeOffset LastContactUtc, string UserAgent, string MessageType);

/// <summary>One file described by a Metalink document, with its mirrors sorted by priority.</summary>
public sealed record MetalinkFileEntry(
    string FileName,
    long? Size,
    IReadOnlyList<Uri> MirrorUris,
    string? ExpectedHashHex,
    string? HashAlgorithm,
    string? Description);

/// <summary>Reachability, latency and estimated throughput of one mirror.</summary>
public sealed record MirrorBenchmarkResult(
    Uri MirrorUri,
    bool IsReachable,
    int StatusCode,
    double LatencyMs,
    double EstimatedSpeedKbps,
    bool SupportsRanges,
    string? ErrorMessage);
