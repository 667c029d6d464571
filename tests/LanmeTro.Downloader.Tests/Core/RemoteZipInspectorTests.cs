/*
 * Tests the zip inspector in two ways: listing a remote archive's entries by fetching only its
 * tail through HTTP range requests, and extracting a local archive with guards against path
 * traversal and against limits on entry count, size and compression ratio. Zip builds an archive
 * in memory, ZipFile writes it into a temporary folder owned by the test, and Dispose deletes that
 * folder. Remote cases run against TestHttpServer handlers, and extraction failures are checked
 * through the error code that GetErrorCode reads from the thrown exception.
 */
using System.IO.Compression;
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public sealed class RemoteZipInspectorTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder and ZipFile's
    /// fixed archive name cannot collide between tests.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lanmetro-zip-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        using var memory = new MemoryStream();
        // leaveOpen is true so the MemoryStream outlives the archive, which writes its central
        // directory when disposed; that is why ToArray comes after this block.
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
        {
            foreach (var (name, data) in entries)
            {
                using var stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
                stream.Write(data);
            }
        }

        return memory.ToArray();
    }

    private string ZipFile(params (string Name, byte[] Data)[] entries)
    {
        var path = Path.Combine(_folder, "archive.zip");
        File.WriteAllBytes(path, Zip(entries));
        return path;
    }

    [Fact]
    public async Task InspectRemoteZipAsync_lists_the_entries_from_the_tail_through_range_requests()
    {
        // Random bytes barely compress, so big.bin keeps the archive near 300 KB and puts the
        // central directory far from its start.
        var big = new byte[300_000];
        Random.Shared.NextBytes(big);
        var zip = Zip(("big.bin", big), ("docs/", []), ("docs/readme.txt", "hello"u8.ToArray()));
        long served = 0;
        using var server = new TestHttpServer(c =>
        {
            // Any request without the cookie gets a 403, so the listing only succeeds if the
            // header dictionary is sent with every range request.
            if (c.Request.Headers["Cookie"] != "session=1") { TestHttpServer.Send(c, "", 403); return; }
            TestHttpServer.SendRanged(c, zip);
            // Only GET responses are added to served, so requests made with another method do not
            // count towards the byte budget.
            if (c.Request.HttpMethod == "GET") Interlocked.Add(ref served, c.Response.ContentLength64);
        });
        using var inspector = new RemoteZipInspector();

        var entries = await inspector.InspectRemoteZipAsync(server.Url("a.zip"), null, new Dictionary<string, string> { ["Cookie"] = "session=1" });

        Assert.Equal([("big.bin", 300_000L, false), ("docs/", 0L, true), ("docs/readme.txt", 5L, false)],
            entries.Select(e => (e.FullPath, e.UncompressedSize, e.IsDirectory)));
        // At most 128 KiB of a roughly 300 KB archive may be transferred, which shows the entries
        // were read from the tail and not from a full download.
        Assert.InRange(served, 1, 131072);
    }

    [Fact]
    public async Task InspectRemoteZipAsync_needs_range_support()
    {
        var zip = Zip(("a.txt", "a"u8.ToArray()));
        // Send returns the whole body and ignores Range, so the inspector has to refuse with
        // ZipRangeNotSupported.
        using var server = new TestHttpServer(c => TestHttpServer.Send(c, zip));
        using var inspector = new RemoteZipInspector();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => inspector.InspectRemoteZipAsync(server.Url("a.zip")));
        Assert.Equal(DownloadErrorCode.ZipRangeNotSupported, error.GetErrorCode());
    }

    [Fact]
    public async Task ExtractZipSafelyAsync_extracts_beside_the_archive()
    {
        // CON is a reserved device name on Windows; the assertions below expect it to be written
        // as _CON.txt.
        var path = ZipFile(("docs/readme.txt", "hello"u8.ToArray()), ("empty/", []), ("CON.txt", "x"u8.ToArray()));

        var root = await RemoteZipInspector.ExtractZipSafelyAsync(path);

        // With no target given, extraction goes into a folder named after the archive without its
        // extension, next to the archive.
        Assert.Equal(Path.Combine(_folder, "archive"), root);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(root, "docs", "readme.txt")));
        Assert.True(Directory.Exists(Path.Combine(root, "empty")));
        Assert.True(File.Exists(Path.Combine(root, "_CON.txt")));
    }

    [Theory]
    [InlineData("traversal", DownloadErrorCode.ZipExtractionPathTraversal)]
    [InlineData("entries", DownloadErrorCode.ZipExtractionCancelledLimits)]
    [InlineData("size", DownloadErrorCode.ZipExtractionCancelledLimits)]
    [InlineData("ratio", DownloadErrorCode.ZipExtractionRatioExceeded)]
    public async Task ExtractZipSafelyAsync_refuses_traversal_and_archives_past_the_limits(string kind, DownloadErrorCode code)
    {
        // 200000 zeros shrink to a tiny entry; that trips the ratio check under default options
        // and exceeds the 100000 second argument in the size case.
        var zeros = new byte[200_000];
        var path = kind switch
        {
            "traversal" => ZipFile(("ok.txt", "a"u8.ToArray()), ("../evil.txt", "x"u8.ToArray())),
            "entries" => ZipFile(("a.txt", "a"u8.ToArray()), ("b.txt", "b"u8.ToArray()), ("c.txt", "c"u8.ToArray())),
            _ => ZipFile(("zeros.bin", zeros))
        };
        var options = kind switch
        {
            "entries" => new ArchiveExtractionOptions(2),
            "size" => new ArchiveExtractionOptions(10, 100_000),
            _ => new ArchiveExtractionOptions()
        };
        var target = Path.Combine(_folder, "out");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => RemoteZipInspector.ExtractZipSafelyAsync(path, target, options));

        Assert.Equal(code, error.GetErrorCode());
        // Whatever error is raised, the traversal entry must not land outside the folder and the
        // offending entry must not be left behind.
        Assert.False(File.Exists(Path.Combine(_folder, "evil.txt")));
        Assert.False(File.Exists(Path.Combine(target, "zeros.bin")));
    }

    [Fact]
    public async Task A_limit_the_user_overrides_lets_the_extraction_go_on()
    {
        var path = ZipFile(("a.txt", "a"u8.ToArray()), ("b.txt", "b"u8.ToArray()));
        var seen = new List<ZipLimitViolationType>();
        // A limit of 1 entry is crossed by b.txt; the two callbacks record the violation type and
        // answer, and the extraction is expected to carry on.
        var options = new ArchiveExtractionOptions(1, 1_000_000, 100, false, _ => true, (type, _) => { seen.Add(type); return "go on?"; });

        var root = await RemoteZipInspector.ExtractZipSafelyAsync(path, Path.Combine(_folder, "out"), options);

        // There are only two entries, so the limit is crossed exactly once and exactly one
        // violation is reported.
        Assert.Equal([ZipLimitViolationType.EntryCountExceeded], seen);
        Assert.Equal("b", File.ReadAllText(Path.Combine(root, "b.txt")));
    }
}
