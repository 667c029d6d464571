namespace LanmeTro.Downloader.Data;

/// <summary>Lifecycle state of a download, stored by name.</summary>
public enum StoredDownloadStatus
{
    Queued,
    Preparing,
    Connecting,
    Downloading,
    Assembling,
    Paused,
    Completed,
    Cancelled
}

/// <summary>Allocation state of a segment, stored by name.</summary>
public enum StoredSegmentStatus
{
    Pending,
    Active,
    Completed
}
