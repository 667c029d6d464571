namespace LanmeTro.Downloader.Core;

public readonly record struct ByteRange(long Start, long End)
{
    public long Length => End - Start + 1L;
}

public static class DynamicSegmentPlanner
{
    public static (ByteRange First, ByteRange Second)? Split(
        ByteRange range,
        long alreadyDownloaded,
        long minimumChunkBytes = 256 * 1024L)
    {
        if (range.Start < 0L || range.End < range.Start)
            throw new ArgumentOutOfRangeException(nameof(range));
        if (alreadyDownloaded < 0L || alreadyDownloaded > range.Length)
            throw new ArgumentOutOfRangeException(nameof(alreadyDownloaded));
        if (minimumChunkBytes < 256 * 1024L)
            throw new ArgumentOutOfRangeException(nameof(minimumChunkBytes));

        var current = range.Start + alreadyDownloaded;
        var remaining = range.End - current + 1L;
        if (remaining <= 2L * minimumChunkBytes)
            return null;

        var half = remaining / 2L;
        return (
            new ByteRange(range.Start, current + half - 1L),
            new ByteRange(current + half, range.End));
    }
}
