namespace LanmeTro.Downloader.Core;

/// <summary>What happens when a download starts on a metered connection (Options list order).</summary>
public enum MeteredNetworkBehaviorMode
{
    Warn,
    Pause
}

/// <summary>How saved files are placed below their category folder (Options list order).</summary>
public enum SubfolderOrganizationMode
{
    None,
    ByYearMonth,
    ByDomain
}

/// <summary>Power action run after the queue finishes (Options list order).</summary>
public enum PostDownloadPowerAction
{
    None,
    ExitApp,
    Sleep,
    Hibernate,
    Shutdown
}

/// <summary>What a download does when its destination file already exists.</summary>
public enum DuplicateFileMode
{
    ResumeExisting,
    AutoRename
}

/// <summary>The metadata field that decided a synchronization comparison.</summary>
public enum SyncMetadataField
{
    None,
    ETag,
    LastModified,
    ContentLength
}

/// <summary>Outcome of comparing two metadata snapshots of a remote resource.</summary>
public enum SyncMetadataComparisonStatus
{
    Changed,
    Unchanged,
    Indeterminate
}

/// <summary>The ZIP extraction limit that an archive exceeded.</summary>
public enum ZipLimitViolationType
{
    EntryCountExceeded,
    TotalUncompressedSizeExceeded,
    TotalSizeExceeded = TotalUncompressedSizeExceeded,
    CompressionRatioExceeded
}
