/*
 * Stored record of one byte range of a download, with its bytes done, its temp file and a state
 * saved as the enum's name, Pending at first.
 */
namespace LanmeTro.Downloader.Data;

using System;

public sealed class DownloadSegmentEntity
{
    public Guid Id { get; set; }
    public Guid DownloadItemId { get; set; }
    public int Index { get; set; }
    public long StartByte { get; set; }
    public long EndByte { get; set; }
    public long DownloadedBytes { get; set; }
    public required string TempFilePath { get; set; }
    public string Status { get; set; } = StoredSegmentStatus.Pending.ToString();

    public DownloadItemEntity? DownloadItem { get; set; }
}
