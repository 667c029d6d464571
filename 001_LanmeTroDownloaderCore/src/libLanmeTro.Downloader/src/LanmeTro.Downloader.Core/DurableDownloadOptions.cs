namespace LanmeTro.Downloader.Core;

public sealed record DurableDownloadOptions
{
    public int Connections { get; init; } = 8;
    public int? SpeedLimitKbps { get; init; }
    public DuplicateFileMode DuplicateMode { get; init; } = DuplicateFileMode.ResumeExisting;
    public int? RetryCount { get; init; }
}
