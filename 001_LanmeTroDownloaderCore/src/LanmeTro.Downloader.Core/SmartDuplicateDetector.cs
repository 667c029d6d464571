/*
 * Decides whether a download is already done, and picks the subfolder a download is saved into.
 * CheckForDuplicate walks the completed downloads in order and returns at the first one that
 * matches by ETag, by URL, or by file name plus size. ResolveOrganizedFolder places a file under
 * its category folder, by month or by host.
 */
using System.Globalization;

namespace LanmeTro.Downloader.Core;

public sealed record CompletedDownloadCandidate(
    string Url,
    string SavePath,
    long? TotalBytes,
    string? ETag);

public sealed record DuplicateCheckResult(
    bool IsDuplicate,
    string? ExistingFilePath,
    string? MatchReason);

public static class SmartDuplicateDetector
{
    public static DuplicateCheckResult CheckForDuplicate(
        Uri candidateUri,
        string? candidateFileName,
        long? candidateSizeBytes,
        string? candidateETag,
        IEnumerable<CompletedDownloadCandidate> completedDownloads,
        bool requireFileExistsOnDisk = true)
    {
        ArgumentNullException.ThrowIfNull(candidateUri);
        ArgumentNullException.ThrowIfNull(completedDownloads);

        var normalizedCandidateUrl = NormalizeUri(candidateUri);
        var safeFileName = SecurityValidator.SanitizeFileName(candidateFileName, "download.bin");

        // For each entry the checks run ETag, then URL, then name and size, and the first entry
        // that passes any of them is returned. With requireFileExistsOnDisk set, entries whose
        // file is gone are never matched.
        foreach (var candidate in completedDownloads)
        {
            if (requireFileExistsOnDisk && (string.IsNullOrWhiteSpace(candidate.SavePath) || !File.Exists(candidate.SavePath)))
            {
                continue;
            }

            // Surrounding quotes are trimmed on both sides, so "abc" and abc count as the same
            // ETag.
            if (!string.IsNullOrWhiteSpace(candidateETag) &&
                !string.IsNullOrWhiteSpace(candidate.ETag) &&
                string.Equals(candidateETag.Trim('"'), candidate.ETag.Trim('"'), StringComparison.Ordinal))
            {
                return new DuplicateCheckResult(true, candidate.SavePath, "ETag");
            }

            if (Uri.TryCreate(candidate.Url, UriKind.Absolute, out var candidateUriValue) &&
                string.Equals(NormalizeUri(candidateUriValue), normalizedCandidateUrl, StringComparison.Ordinal))
            {
                return new DuplicateCheckResult(true, candidate.SavePath, "URL");
            }

            var existingFileName = Path.GetFileName(candidate.SavePath);
            // An unknown or zero candidate size never matches here. The name is compared against
            // the sanitized candidate name, ignoring case.
            if (candidateSizeBytes is > 0L &&
                candidate.TotalBytes == candidateSizeBytes &&
                string.Equals(existingFileName, safeFileName, StringComparison.OrdinalIgnoreCase))
            {
                return new DuplicateCheckResult(true, candidate.SavePath, "FileNameAndSize");
            }
        }

        return new DuplicateCheckResult(false, null, null);
    }

    public static string ResolveOrganizedFolder(
        string baseCategoryFolder,
        Uri? sourceUri,
        SubfolderOrganizationMode mode,
        DateTime? timestamp = null)
    {
        if (string.IsNullOrWhiteSpace(baseCategoryFolder))
        {
            throw new ArgumentException("Base category folder is required.", nameof(baseCategoryFolder)).WithErrorCode(DownloadErrorCode.DuplicateDetectorFolderRequired);
        }

        var normalizedBase = Path.GetFullPath(baseCategoryFolder);
        // A relative base is made absolute against the current directory. ByDomain with no host
        // falls back to the base folder, and a host on port 8080 gives a folder from host:8080,
        // lowercased, before sanitizing.
        return mode switch
        {
            SubfolderOrganizationMode.ByYearMonth => Path.Combine(normalizedBase, (timestamp ?? DateTime.Now).ToString("yyyy-MM", CultureInfo.InvariantCulture)),
            SubfolderOrganizationMode.ByDomain when !string.IsNullOrWhiteSpace(sourceUri?.Host) => Path.Combine(normalizedBase,
                SecurityValidator.SanitizeHostFolderName(sourceUri.IsDefaultPort ? sourceUri.Host.ToLowerInvariant() : $"{sourceUri.Host.ToLowerInvariant()}:{sourceUri.Port}")),
            _ => normalizedBase
        };
    }

    /// <summary>
    /// Drops the fragment and any trailing slash, so /x/#top and /x compare equal.
    /// </summary>
    private static string NormalizeUri(Uri uri)
    {
        var builder = new UriBuilder(uri) { Fragment = string.Empty };
        return builder.Uri.AbsoluteUri.TrimEnd('/');
    }
}
