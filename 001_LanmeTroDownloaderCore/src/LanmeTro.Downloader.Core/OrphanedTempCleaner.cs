using LanmeTro.Downloader.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Represents the findings of an orphaned temporary file scan.
/// </summary>
public sealed record OrphanedTempScanResult(
    IReadOnlyList<string> OrphanedDirectories,
    IReadOnlyList<string> OrphanedFiles,
    long TotalReclaimableBytes)
{
    public int TotalOrphanedCount => OrphanedDirectories.Count + OrphanedFiles.Count;
}

/// <summary>
/// Scans and cleans orphaned temporary download segments or staging files from disk.
/// </summary>
public static class OrphanedTempCleaner
{
    /// <summary>
    /// Analyzes a temporary directory tree to find folders or files not tracked by the download engine.
    /// </summary>
    /// <param name="temporaryDirectory">Absolute path to the check temp folder (e.g. ./temp).</param>
    /// <param name="trackedDownloads">Active download records loaded from database.</param>
    /// <returns>A scan result containing non-referenced artifacts and total reclaimable bytes.</returns>
    public static OrphanedTempScanResult ScanForOrphanedTempFiles(string temporaryDirectory, IEnumerable<DownloadItemEntity> trackedDownloads)
    {
        // A blank or nonexistent path returns an empty result, and nothing is scanned.
        if (string.IsNullOrWhiteSpace(temporaryDirectory) || !Directory.Exists(temporaryDirectory))
        {
            return new OrphanedTempScanResult(Array.Empty<string>(), Array.Empty<string>(), 0L);
        }

        var fullTempPath = Path.GetFullPath(temporaryDirectory);

        // Collect all active temp folders and segment temp paths from tracked downloads
        var trackedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var trackedSegmentPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in trackedDownloads)
        {
            // Preserve active, failed-but-resumable or hash-mismatch downloads
            if (!string.Equals(item.Status, StoredDownloadStatus.Completed.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                // Completed downloads add nothing to either set. Their leftover folders and part
                // files are therefore reported as orphaned. Status is matched case-insensitively
                // against the enum name.
                if (!string.IsNullOrWhiteSpace(item.TempFolder))
                {
                    // The trailing separator is trimmed so the path compares equal to
                    // GetDirectories results. Comparison is case-insensitive.
                    trackedFolders.Add(Path.GetFullPath(item.TempFolder).TrimEnd(Path.DirectorySeparatorChar));
                }

                foreach (var seg in item.Segments)
                {
                    if (!string.IsNullOrWhiteSpace(seg.TempFilePath))
                    {
                        trackedSegmentPaths.Add(Path.GetFullPath(seg.TempFilePath));
                    }
                }
            }
        }

        var orphanedDirs = new List<string>();
        var orphanedFiles = new List<string>();
        long totalSize = 0L;

        // Scan child directories in temp path (staging segment folders)
        var subDirs = Directory.GetDirectories(fullTempPath);
        foreach (var dir in subDirs)
        {
            var fullDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
            // Only immediate subdirectories of the temp folder are compared with tracked folders.
            if (!trackedFolders.Contains(fullDir))
            {
                orphanedDirs.Add(fullDir);
                totalSize += CalculateDirectorySize(fullDir);
            }
        }

        // Scan loose .part files at root of temp folder
        var rootParts = Directory.GetFiles(fullTempPath, "*.part", SearchOption.TopDirectoryOnly);
        // Only .part files at the root are checked. Files inside subfolders are handled with their
        // directory.
        foreach (var filePart in rootParts)
        {
            var fullPart = Path.GetFullPath(filePart);
            if (!trackedSegmentPaths.Contains(fullPart))
            {
                orphanedFiles.Add(fullPart);
                try
                {
                    // If the length cannot be read, the file stays listed but adds nothing, so the
                    // total can understate.
                    totalSize += new FileInfo(fullPart).Length;
                }
                catch
                {
                    // Ignore locked files
                }
            }
        }

        return new OrphanedTempScanResult(orphanedDirs, orphanedFiles, totalSize);
    }

    /// <summary>
    /// Permanently deletes orphaned directories and loose staging files discovered in the scan.
    /// </summary>
    public static (int deletedCount, long reclaimedBytes) CleanOrphanedTempFiles(OrphanedTempScanResult scanResult)
    {
        // Same behaviour as DeleteConfirmedOrphans, under a different name.
        return DeleteConfirmedOrphans(scanResult);
    }

    public static (int deletedAssetCount, long reclaimedByteCount) DeleteConfirmedOrphans(OrphanedTempScanResult scanResult)
    {
        ArgumentNullException.ThrowIfNull(scanResult);

        int deletedCount = 0;
        long reclaimedBytes = 0L;

        // Delete orphaned directories
        foreach (var dir in scanResult.OrphanedDirectories)
        {
            try
            {
                // Existence is re-checked because entries may vanish between scan and delete. Size
                // is measured again here rather than taken from the scan total.
                if (Directory.Exists(dir))
                {
                    long dirSize = CalculateDirectorySize(dir);
                    // A directory counts as one deleted asset however many files it held. If the
                    // delete throws partway, it adds nothing to either count.
                    Directory.Delete(dir, recursive: true);
                    deletedCount++;
                    reclaimedBytes += dirSize;
                }
            }
            catch
            {
                // Locked or access denied
            }
        }

        // Delete orphaned loose part files
        foreach (var file in scanResult.OrphanedFiles)
        {
            try
            {
                if (File.Exists(file))
                {
                    long fileSize = new FileInfo(file).Length;
                    File.Delete(file);
                    deletedCount++;
                    reclaimedBytes += fileSize;
                }
            }
            catch
            {
                // Locked or access denied
            }
        }

        return (deletedCount, reclaimedBytes);
    }

    /// <summary>
    /// The size is best-effort. Unreadable files add zero, and an enumeration failure keeps the
    /// partial sum gathered so far.
    /// </summary>
    private static long CalculateDirectorySize(string directoryPath)
    {
        long size = 0L;
        try
        {
            var files = Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories);
            foreach (var f in files)
            {
                try
                {
                    size += new FileInfo(f).Length;
                }
                catch
                {
                    // Ignore locked files
                }
            }
        }
        catch
        {
            // Ignore access denied
        }

        return size;
    }
}
