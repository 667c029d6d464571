/*
 * Decides whether a remote resource changed between two metadata snapshots, and keeps rolling
 * backups of a local file. Compare checks ETag, then Last-Modified, then Content-Length. It
 * returns Changed at the first field that is on only one side or differs, Unchanged when every
 * present field matches, and Indeterminate when neither side has any of them.
 */
using System.Globalization;

namespace LanmeTro.Downloader.Core;

/// <summary>Compares ETag, Last-Modified and Content-Length metadata of two snapshots of a remote resource.</summary>
public static class SyncMetadataComparer
{
    public static SyncMetadataComparisonResult Compare(SyncMetadata previous, SyncMetadata current)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);
        // Negative lengths are rejected before any field is compared.
        if (previous.ContentLength is < 0)
            throw new ArgumentOutOfRangeException(nameof(previous), "Content-Length cannot be negative.");
        if (current.ContentLength is < 0)
            throw new ArgumentOutOfRangeException(nameof(current), "Content-Length cannot be negative.");

        SyncMetadataField firstCompared = SyncMetadataField.None;

        // The comparison is ordinal and exact, so unlike the duplicate detector, "abc" and abc
        // differ here.
        if (previous.ETag is not null || current.ETag is not null)
        {
            firstCompared = SyncMetadataField.ETag;
            if (previous.ETag is null || current.ETag is null)
                return Changed(SyncMetadataField.ETag, "ETag is present on only one side; the metadata differs.");
            if (!string.Equals(previous.ETag, current.ETag, StringComparison.Ordinal))
                return Changed(SyncMetadataField.ETag, "ETag values differ.");
        }

        if (previous.LastModified.HasValue || current.LastModified.HasValue)
        {
            if (firstCompared == SyncMetadataField.None) firstCompared = SyncMetadataField.LastModified;
            if (!previous.LastModified.HasValue || !current.LastModified.HasValue)
                return Changed(SyncMetadataField.LastModified, "Last-Modified is present on only one side; the metadata differs.");
            // UTC instants are compared, so the same moment written with different offsets
            // matches.
            if (previous.LastModified.Value.UtcDateTime != current.LastModified.Value.UtcDateTime)
                return Changed(SyncMetadataField.LastModified, "Last-Modified values differ.");
        }

        if (previous.ContentLength.HasValue || current.ContentLength.HasValue)
        {
            if (firstCompared == SyncMetadataField.None) firstCompared = SyncMetadataField.ContentLength;
            if (!previous.ContentLength.HasValue || !current.ContentLength.HasValue)
                return Changed(SyncMetadataField.ContentLength, "Content-Length is present on only one side; the metadata differs.");
            if (previous.ContentLength.Value != current.ContentLength.Value)
                return Changed(SyncMetadataField.ContentLength, "Content-Length values differ.");
        }

        // The field reported for Unchanged is the first one present on either side. For example,
        // with matching ETags and no other values it is ETag.
        return firstCompared != SyncMetadataField.None
            ? new SyncMetadataComparisonResult(SyncMetadataComparisonStatus.Unchanged, firstCompared, "All available metadata values match.")
            : new SyncMetadataComparisonResult(SyncMetadataComparisonStatus.Indeterminate, SyncMetadataField.None, "No ETag, Last-Modified, or Content-Length value is available on either side.");
    }

    private static SyncMetadataComparisonResult Changed(SyncMetadataField field, string explanation) =>
        new(SyncMetadataComparisonStatus.Changed, field, explanation);

    /// <summary>Copies the file to a timestamped backup beside it and deletes all but the newest backups (with none to keep, makes no backup and deletes them all).</summary>
    public static string? CreateTimestampedBackupAndPrune(string savePath, int maxBackupsToKeep = 2, DateTime? timestampUtc = null)
    {
        if (string.IsNullOrWhiteSpace(savePath) || !File.Exists(savePath)) return null;

        string fullPath = Path.GetFullPath(savePath);
        string directory = Path.GetDirectoryName(fullPath) ?? Directory.GetCurrentDirectory();
        string fileName = Path.GetFileName(fullPath);

        string? backupPath = null;
        if (maxBackupsToKeep > 0)
        {
            // This fixed-width format sorts by time when compared as text, which the descending
            // sort below relies on to find the newest backups.
            string stamp = (timestampUtc ?? DateTime.UtcNow).ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
            backupPath = fullPath + ".bak." + stamp;
            File.Copy(fullPath, backupPath, overwrite: true);
        }

        try
        {
            // Sorted newest first, the first maxBackupsToKeep names are kept and the rest deleted.
            // A zero or negative count keeps none.
            var staleBackups = Directory.GetFiles(directory, fileName + ".bak.*")
                .OrderByDescending(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList()
                .Skip(maxBackupsToKeep);
            foreach (string path in staleBackups)
            {
                // Delete and listing failures are swallowed, so pruning never stops the backup
                // path from being returned.
                try { File.Delete(path); }
                catch { }
            }
        }
        catch { }

        return backupPath;
    }
}
