using System;
using System.IO;
using System.Linq;

namespace LanmeTro.Downloader.Core;

/// <summary>Lightweight, fast pre-allocation disk space verification for local volumes.</summary>
public static class DiskSpaceValidator
{
    /// <summary>Default reserve margin for system metadata, database files, and sparse alignment overhead (32 MB).</summary>
    public const long DefaultSafetyMarginBytes = 32L * 1024 * 1024; // 32 MiB

    /// <summary>
    /// Evaluates the download destination volume (handling lowercase drive letters, ROOT UNC paths, symlinks).
    /// </summary>
    public static DiskSpaceCheckResult CheckDownloadDiskSpace(
        string targetFileOrFolderPath,
        long requiredBytes,
        string tempDirectoryPath,
        bool isTorrent,
        long safetyMarginBytes = DefaultSafetyMarginBytes)
    {
        // Uses the default margin here unless one is supplied; the result comes from the
        // single-volume check below.
        return CheckDiskSpace(targetFileOrFolderPath, requiredBytes, safetyMarginBytes);
    }

    /// <summary>
    /// Resolves the optimal temp staging folder shadow-directory to avoid downloading to ill-equipped C:\ drives while saving to large data folders.
    /// </summary>
    public static string ResolveOptimalTempFolder(string destinationFileOrFolderPath, string configuredTempDirectory, string leafFolderName, long? requiredBytes = null)
    {
        var fallbackPath = Path.Combine(configuredTempDirectory, leafFolderName);
        if (string.IsNullOrWhiteSpace(destinationFileOrFolderPath) || !requiredBytes.HasValue || requiredBytes.Value <= 0)
        {
            return fallbackPath;
        }

        try
        {
            var fullDest = Path.GetFullPath(destinationFileOrFolderPath);
            var fullTemp = Path.GetFullPath(configuredTempDirectory);

            var destRoot = Path.GetPathRoot(fullDest);
            var tempRoot = Path.GetPathRoot(fullTemp);

            // Same root means the temp folder and destination share a volume, so the configured
            // folder is kept. Roots are compared ignoring case, so "c:\" matches "C:\".
            if (string.Equals(destRoot, tempRoot, StringComparison.OrdinalIgnoreCase))
            {
                return fallbackPath;
            }

            // Staging moves only when the temp volume cannot hold requiredBytes plus the default
            // 32 MiB reserve.
            var tempSpace = CheckDiskSpace(fullTemp, requiredBytes.Value);
            if (tempSpace.HasEnoughSpace)
            {
                return fallbackPath;
            }

            // Local temp volume is full, but destination volume has plenty of space! Use a temp staging shadow subfolder on the destination volume:
            var destSpace = CheckDiskSpace(fullDest, requiredBytes.Value);
            if (destSpace.HasEnoughSpace)
            {
                // An existing directory is used as the base itself. Otherwise the destination is
                // taken as a file path and its parent folder is used, falling back to the volume
                // root.
                var destBase = Directory.Exists(fullDest) ? fullDest : (Path.GetDirectoryName(fullDest) ?? destRoot!);
                return Path.Combine(destBase, ".dalbevan_temp", leafFolderName);
            }
        }
        catch
        {
            // Non-fatal fallback
        }

        // Reached when the destination volume is also short, or when any path or volume call
        // throws. The configured folder is then returned even if it lacks room.
        return fallbackPath;
    }

    /// <summary>
    /// Returns a human-readable, localized drive name and available free space summary for a destination path (e.g. "Selected Drive (D:\) — Available Free Space: 3.58 GB of 14.48 GB").
    /// </summary>
    public static string GetDriveFreeSpaceSummary(string path, bool arabic)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "";
        }

        try
        {
            // Surrounding whitespace and double quotes are stripped so a pasted quoted path still
            // resolves.
            var root = Path.GetPathRoot(Path.GetFullPath(path.Trim().Trim('"')));
            if (string.IsNullOrWhiteSpace(root))
            {
                return "";
            }

            var di = new DriveInfo(root);
            if (!di.IsReady)
            {
                return "";
            }

            // Binary units: about 3,844,000,000 free bytes shows as 3.58 GB. Free space is shown
            // to two decimals, total to one.
            double freeGb = di.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0);
            double totalGb = di.TotalSize / (1024.0 * 1024.0 * 1024.0);

            return arabic
                ? $"القرص المختار ({di.Name}) — المساحة المتاحة: {freeGb:F2} GB من أصل {totalGb:F1} GB"
                : $"Selected Drive ({di.Name}) — Available Free Space: {freeGb:F2} GB of {totalGb:F1} GB";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Evaluates multiple volumes (destination path AND temp staging directory) to guarantee sufficient free disk space before initiating I/O or path moves.
    /// </summary>
    public static DiskSpaceCheckResult CheckDiskSpace(
        string targetFileOrFolderPath,
        long requiredBytes,
        string tempDirectoryPath,
        long safetyMarginBytes = DefaultSafetyMarginBytes)
    {
        // The destination is checked first, so when both volumes are short the destination's
        // result is returned.
        var destResult = CheckDiskSpace(targetFileOrFolderPath, requiredBytes, safetyMarginBytes);
        if (!destResult.HasEnoughSpace)
        {
            return destResult;
        }

        // A blank temp path skips the second check. Each path is tested against the full
        // requirement on its own, so two paths on one volume are not checked against their
        // combined need.
        if (!string.IsNullOrWhiteSpace(tempDirectoryPath))
        {
            var tempResult = CheckDiskSpace(tempDirectoryPath, requiredBytes, safetyMarginBytes);
            if (!tempResult.HasEnoughSpace)
            {
                return tempResult;
            }
        }

        return destResult;
    }

    /// <summary>
    /// Evaluates whether the volume containing the target file or directory has sufficient free space for an allocation plus a safety reserve margin.
    /// </summary>
    public static DiskSpaceCheckResult CheckDiskSpace(
        string targetFileOrFolderPath,
        long requiredBytes,
        long safetyMarginBytes = DefaultSafetyMarginBytes)
    {
        // An empty path or a non-positive size passes with long.MaxValue free. The reported
        // requirement is clamped to 0 so a negative size never appears in the result.
        if (string.IsNullOrWhiteSpace(targetFileOrFolderPath) || requiredBytes <= 0)
        {
            return new DiskSpaceCheckResult(true, long.MaxValue, Math.Max(0, requiredBytes), null, null);
        }

        try
        {
            var fullPath = Path.GetFullPath(targetFileOrFolderPath);
            var root = Path.GetPathRoot(fullPath);
            if (string.IsNullOrWhiteSpace(root))
            {
                // With no root there is no volume to query, so the check passes rather than
                // blocks.
                return new DiskSpaceCheckResult(true, long.MaxValue, requiredBytes, null, null);
            }

            var driveInfo = new DriveInfo(root);
            if (!driveInfo.IsReady)
            {
                // Cannot validate non-ready removable drives — permit attempt to proceed.
                return new DiskSpaceCheckResult(true, long.MaxValue, requiredBytes, driveInfo.Name, null);
            }

            long freeBytes = driveInfo.AvailableFreeSpace;
            // Negative margins count as zero. For example, 100 MiB with the default margin needs
            // 132 MiB free.
            long requiredWithMargin = requiredBytes + Math.Max(0, safetyMarginBytes);

            if (freeBytes < requiredWithMargin)
            {
                // The MiB figures only feed the message; the pass or fail decision uses exact byte
                // counts.
                double neededMb = requiredWithMargin / (1024.0 * 1024.0);
                double freeMb = freeBytes / (1024.0 * 1024.0);

                var bilingualMessage = $"لا توجد مساحة كافية على القرص ({driveInfo.Name}). المساحة المطلوبة: {neededMb:F1} ميجابايت، المتاحة: {freeMb:F1} ميجابايت.\n" +
                    $"Insufficient disk space on drive {driveInfo.Name}. Required: {neededMb:F1} MiB, Available: {freeMb:F1} MiB.";

                // The failure reports the requirement including the reserve, so the message and
                // the result agree.
                return new DiskSpaceCheckResult(false, freeBytes, requiredWithMargin, driveInfo.Name, bilingualMessage);
            }

            return new DiskSpaceCheckResult(true, freeBytes, requiredWithMargin, driveInfo.Name, null);
        }
        catch
        {
            // If volume queries fail on weird virtual paths/mounts, defer control gracefully.
            return new DiskSpaceCheckResult(true, long.MaxValue, requiredBytes, null, null);
        }
    }

    /// <summary>
    /// Throws an <see cref="IOException"/> tagged with <see cref="DownloadErrorCode.InsufficientDiskSpace"/> if space checks fail.
    /// </summary>
    public static void EnsureSufficientDiskSpace(string targetFileOrFolderPath, long requiredBytes, long safetyMarginBytes = DefaultSafetyMarginBytes)
    {
        var result = CheckDiskSpace(targetFileOrFolderPath, requiredBytes, safetyMarginBytes);
        if (!result.HasEnoughSpace)
        {
            throw new IOException(result.ErrorMessage ?? "Insufficient free disk space for this operation.")
                .WithErrorCode(DownloadErrorCode.InsufficientDiskSpace);
        }
    }
}
