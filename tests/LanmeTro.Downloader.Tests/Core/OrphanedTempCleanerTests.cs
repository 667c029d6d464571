using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.Data;

namespace LanmeTro.Downloader.Tests.Core;

public sealed class OrphanedTempCleanerTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("lanmetro-orphans-").FullName;

    public void Dispose() => Directory.Delete(_temp, true);

    private string Write(string relativePath, int bytes)
    {
        var path = Path.Combine(_temp, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    private static DownloadItemEntity Item(string status, string tempFolder, params string[] segments)
    {
        var item = new DownloadItemEntity { Url = "https://files.example/a", SavePath = "/dl/a", TempFolder = tempFolder, Status = status };
        foreach (var segment in segments) item.Segments.Add(new DownloadSegmentEntity { TempFilePath = segment });
        return item;
    }

    [Fact]
    public void Scan_then_clean_removes_only_what_no_unfinished_download_uses()
    {
        Write("active/seg0.part", 7);
        var trackedPart = Write("tracked.part", 3);
        Write("done/seg0.part", 10);
        Write("stray/deep/seg.part", 20);
        var loosePart = Write("loose.part", 5);
        var note = Write("note.txt", 1);
        var items = new[]
        {
            Item(nameof(StoredDownloadStatus.Downloading), Path.Combine(_temp, "active") + Path.DirectorySeparatorChar, trackedPart),
            Item(nameof(StoredDownloadStatus.Completed), Path.Combine(_temp, "done"))
        };

        var scan = OrphanedTempCleaner.ScanForOrphanedTempFiles(_temp, items);

        Assert.Equal([Path.Combine(_temp, "done"), Path.Combine(_temp, "stray")], scan.OrphanedDirectories.Order());
        Assert.Equal([loosePart], scan.OrphanedFiles);
        Assert.Equal((3, 35L), (scan.TotalOrphanedCount, scan.TotalReclaimableBytes));

        Assert.Equal((3, 35L), OrphanedTempCleaner.CleanOrphanedTempFiles(scan));
        Assert.Equal(["active", "note.txt", "tracked.part"], Directory.GetFileSystemEntries(_temp).Select(Path.GetFileName).Order());
        Assert.True(File.Exists(note));
    }

    [Fact]
    public void A_missing_temp_folder_has_nothing_to_clean() =>
        Assert.Equal(0, OrphanedTempCleaner.ScanForOrphanedTempFiles(Path.Combine(_temp, "none"), []).TotalOrphanedCount);
}
