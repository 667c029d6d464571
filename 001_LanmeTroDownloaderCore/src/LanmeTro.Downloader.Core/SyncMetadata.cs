/*
 * Holds a resource's ETag, Last-Modified and Content-Length, plus a comparison result whose
 * HasChanged is null when the status is neither Changed nor Unchanged.
 */
namespace LanmeTro.Downloader.Core;

public sealed record SyncMetadata(
    string? ETag = null,
    DateTimeOffset? LastModified = null,
    long? ContentLength = null);

public sealed record SyncMetadataComparisonResult(
    SyncMetadataComparisonStatus Status,
    SyncMetadataField ComparedField,
    string Explanation)
{
    public bool? HasChanged => Status switch
    {
        SyncMetadataComparisonStatus.Changed => true,
        SyncMetadataComparisonStatus.Unchanged => false,
        _ => null
    };
}
