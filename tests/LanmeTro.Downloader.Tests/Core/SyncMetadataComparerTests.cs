/*
 * Tests SyncMetadataComparer in two parts. The first compares ETag, Last-Modified and
 * Content-Length from two observations of a resource. The second keeps a capped set of timestamped
 * backup copies next to a file, in a per-instance temporary folder.
 */
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public sealed class SyncMetadataComparerTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lanmetro-sync-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Builds metadata from test-row strings, and a null date string stays null instead of being
    /// parsed.
    /// </summary>
    private static SyncMetadata M(string? etag, string? lastModified, long? length) =>
        new(etag, lastModified is null ? null : DateTimeOffset.Parse(lastModified), length);

    /// <summary>
    /// An ETag appearing where there was none counts as a change, while the same instant written
    /// with different offsets is unchanged. A length known on one side only is a change even when
    /// ETag and date agree. With nothing to compare, the result is Indeterminate with HasChanged
    /// null.
    /// </summary>
    [Theory]
    [InlineData("\"a\"", null, 10L, "\"a\"", null, 10L, SyncMetadataComparisonStatus.Unchanged, SyncMetadataField.ETag, false)]
    [InlineData("\"a\"", null, null, "\"b\"", null, null, SyncMetadataComparisonStatus.Changed, SyncMetadataField.ETag, true)]
    [InlineData(null, null, 10L, "\"b\"", null, 10L, SyncMetadataComparisonStatus.Changed, SyncMetadataField.ETag, true)]
    [InlineData(null, "2024-01-01T10:00:00Z", null, null, "2024-01-01T12:00:00+02:00", null, SyncMetadataComparisonStatus.Unchanged, SyncMetadataField.LastModified, false)]
    [InlineData(null, "2024-01-01T10:00:00Z", 5L, null, "2024-01-02T10:00:00Z", 5L, SyncMetadataComparisonStatus.Changed, SyncMetadataField.LastModified, true)]
    [InlineData(null, null, 10L, null, null, 11L, SyncMetadataComparisonStatus.Changed, SyncMetadataField.ContentLength, true)]
    [InlineData("\"a\"", "2024-01-01T10:00:00Z", 10L, "\"a\"", "2024-01-01T10:00:00Z", null, SyncMetadataComparisonStatus.Changed, SyncMetadataField.ContentLength, true)]
    [InlineData(null, null, null, null, null, null, SyncMetadataComparisonStatus.Indeterminate, SyncMetadataField.None, null)]
    public void Compare_reports_the_first_differing_field(
        string? etag1, string? modified1, long? length1, string? etag2, string? modified2, long? length2,
        SyncMetadataComparisonStatus status, SyncMetadataField field, bool? changed)
    {
        var result = SyncMetadataComparer.Compare(M(etag1, modified1, length1), M(etag2, modified2, length2));

        Assert.Equal((status, field, changed), (result.Status, result.ComparedField, result.HasChanged));
    }

    [Fact]
    public void Compare_refuses_a_negative_length() =>
        Assert.Throws<ArgumentOutOfRangeException>(() => SyncMetadataComparer.Compare(M(null, null, -1), M(null, null, 1)));

    [Fact]
    public void Backups_are_stamped_and_pruned_to_the_newest()
    {
        var file = Path.Combine(_folder, "data.csv");
        File.WriteAllText(file, "v1");

        string? last = null;
        // These are three backups one minute apart with a limit of two, so the first is pruned and
        // the call returns the newest path.
        for (var minute = 1; minute <= 3; minute++)
            last = SyncMetadataComparer.CreateTimestampedBackupAndPrune(file, 2, new DateTime(2024, 5, 6, 7, minute, 9, 10, DateTimeKind.Utc));

        // A backup name is the file name plus ".bak." and the UTC stamp as yyyyMMdd-HHmmss-fff, so
        // 10 milliseconds appear as 010.
        Assert.Equal(file + ".bak.20240506-070309-010", last);
        Assert.Equal(["data.csv", "data.csv.bak.20240506-070209-010", "data.csv.bak.20240506-070309-010"], Directory.GetFiles(_folder).Select(Path.GetFileName).Order());
        Assert.Equal("v1", File.ReadAllText(last!));
        // A file that does not exist gives null instead of a backup.
        Assert.Null(SyncMetadataComparer.CreateTimestampedBackupAndPrune(Path.Combine(_folder, "missing.csv")));
    }

    [Fact]
    public void Keeping_no_backups_keeps_the_file_and_drops_the_old_backups()
    {
        var file = Path.Combine(_folder, "data.csv");
        File.WriteAllText(file, "v1");
        // This leaves one backup stamped with the current time, so the next call has something to
        // drop.
        SyncMetadataComparer.CreateTimestampedBackupAndPrune(file, 2);

        // A limit of zero returns null and removes existing backups, but the source file itself is
        // untouched.
        Assert.Null(SyncMetadataComparer.CreateTimestampedBackupAndPrune(file, 0));
        Assert.Equal(["data.csv"], Directory.GetFiles(_folder).Select(Path.GetFileName));
        Assert.Equal("v1", File.ReadAllText(file));
    }
}
