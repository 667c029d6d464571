/*
 * Declares immutable records describing a remote zip entry and the limits and optional callbacks
 * for extracting an archive, with defaults when callers omit them.
 */
using System;
using System.IO.Compression;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;

namespace LanmeTro.Downloader.Core
{
    public sealed record RemoteZipEntryInfo(
        string FullName,
        long CompressedSize,
        long UncompressedSize,
        bool IsDirectory)
    {
        /// <summary>
        /// Returns FullName unchanged, so both names give the same entry path.
        /// </summary>
        public string FullPath => FullName;
    }

    /// <summary>
    /// The 2L literal keeps 2 × 1024 × 1024 × 1024 = 2,147,483,648 in long arithmetic, because the
    /// result exceeds int.MaxValue.
    /// </summary>
    public sealed record ArchiveExtractionOptions(
        int MaxEntries = 2000,
        long MaxTotalUncompressedBytes = 2L * 1024 * 1024 * 1024,
        double MaxCompressionRatio = 100,
        bool PropagateMarkOfTheWeb = true,
        Func<string, bool>? ConfirmLimitOverride = null,
        Func<ZipLimitViolationType, object[], string>? FormatOverridePrompt = null);
}
