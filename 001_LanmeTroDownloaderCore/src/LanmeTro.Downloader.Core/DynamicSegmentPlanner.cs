/*
 * Divides a byte span into inclusive ranges for parallel connections: CreateRanges keeps halving
 * the current largest range through Split, which refuses to cut a remainder of at most two minimum
 * chunks.
 */
namespace LanmeTro.Downloader.Core;

public readonly record struct ByteRange(long Start, long End)
{
    /// <summary>
    /// Both ends are inclusive, so a range from 0 to 9 has length 10.
    /// </summary>
    public long Length => End - Start + 1L;
}

public sealed class DynamicSegmentPlanner
{
    /// <summary>
    /// Plans the initial ranges of a fresh download: the largest range is halved with <see cref="Split"/>
    /// until there is one range per connection or no range is large enough to split.
    /// </summary>
    public IReadOnlyList<ByteRange> CreateRanges(long total, int connections)
    {
        List<ByteRange> ranges = [new ByteRange(0L, total - 1L)];
        while (ranges.Count < connections)
        {
            ByteRange largest = ranges.MaxBy(r => r.Length);
            // Stops early once even the largest range is too small to split; for example, a
            // 524288-byte file stays a single range whatever the connection count, because its
            // remainder equals two minimum chunks.
            if (Split(largest, 0L) is not { } halves)
                break;
            ranges[ranges.IndexOf(largest)] = halves.First;
            ranges.Add(halves.Second);
        }
        return [.. ranges.OrderBy(r => r.Start)];
    }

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

        // Only the undownloaded tail is halved; with Start 0, End 999999 and 100000 already
        // downloaded, half of 900000 is 450000, giving 0..549999 and 550000..999999.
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
