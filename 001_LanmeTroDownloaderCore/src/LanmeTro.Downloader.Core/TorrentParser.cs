// <summary>
// Core handling of every form of torrent source:
// 1. Parsing magnet links (Magnet URIs) and extracting the hash, title, size and trackers.
// 2. Parsing torrent files (.torrent) and extracting their metadata.
// 3. Building a magnet link from torrent files (for sending to the n8n webhook).
// 4. Checking trackers against the ethical policy.
// </summary>

using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;
using MonoTorrent;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Description of a torrent source after it has been parsed in full.
/// </summary>
/// <param name="IsMagnet">Whether the source is a magnet link.</param>
/// <param name="RawSource">The user's raw input text.</param>
/// <param name="InfoHash">The torrent's info hash as a hexadecimal string.</param>
/// <param name="DisplayName">The sanitized file name.</param>
/// <param name="TotalBytes">Total size of the files, summed.</param>
/// <param name="Trackers">The source's trackers.</param>
/// <param name="Magnet">The parsed magnet link (when the source is a magnet).</param>
/// <param name="Torrent">The loaded torrent (when the source is a file).</param>
public sealed record ParsedTorrentSource(
    bool IsMagnet,
    string RawSource,
    string InfoHash,
    string DisplayName,
    long? TotalBytes,
    IReadOnlyList<Uri> Trackers,
    MagnetLink? Magnet = null,
    Torrent? Torrent = null);

/// <summary>
/// Static core that processes, parses and handles every operation on torrent and magnet sources.
/// </summary>
public static partial class TorrentParser
{
    // Regular expression generated at compile time (source-generated) for speed.
    [GeneratedRegex(@"^magnet:\?xt=urn:btih:[a-zA-Z0-9]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MagnetRegex();

    /// <summary>
    /// Whether the input text is a torrent link (a magnet or a local .torrent file).
    /// </summary>
    /// <param name="source">The input text.</param>
    /// <returns>Whether it matches.</returns>
    public static bool IsTorrentSource(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return false;
        }

        // Surrounding whitespace and quotes are stripped, so a path pasted with quotes still
        // matches.
        string cleaned = source.Trim().Trim('"');

        // A magnet link is recognized directly, the cheapest way.
        if (cleaned.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Keeps HTTP URLs from being taken for a local torrent file.
        if (cleaned.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            cleaned.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A .torrent extension (going by a file name or an absolute/UNC path).
        if (cleaned.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase))
        {
            // This goes by the name only and does not check that the file exists, unlike
            // IsTorrentFile.
            return true;
        }

        return false;
    }

    /// <summary>
    /// Quick check for a magnet link.
    /// </summary>
    public static bool IsMagnetLink(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return false;
        }

        string cleaned = source.Trim().Trim('"');
        return cleaned.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Quick check for a local link to a torrent file (without network access).
    /// </summary>
    public static bool IsTorrentFile(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return false;
        }

        string cleaned = source.Trim().Trim('"');

        // Keeps HTTP URLs from being taken for a file.
        if (cleaned.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            cleaned.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (cleaned.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase))
        {
            if (File.Exists(cleaned))
            {
                return true;
            }

            if (Uri.TryCreate(cleaned, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeFile)
            {
                if (File.Exists(uri.LocalPath))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Loads, parses and fully validates a torrent source (a .torrent file path or a magnet link)
    /// </summary>
    /// <param name="source">The user's input source.</param>
    /// <param name="parsed">The parsed source (on success).</param>
    /// <param name="policyReason">The tracker policy error when unauthorized trackers are used.</param>
    /// <returns>Whether parsing succeeded.</returns>
    public static bool TryParseTorrentSource(
        string source,
        [NotNullWhen(true)] out ParsedTorrentSource? parsed,
        out PolicyBlockReason? policyReason)
    {
        parsed = null;
        policyReason = null;

        if (string.IsNullOrWhiteSpace(source))
        {
            return false;
        }

        string cleanedSource = source.Trim().Trim('"');

        // --- 1. Magnet link ---
        if (cleanedSource.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase))
        {
            // A magnet that fails to parse returns false with no policy reason.
            if (!MagnetLink.TryParse(cleanedSource, out var magnetLink))
            {
                return false;
            }

            var trackers = new List<Uri>();
            if (magnetLink.AnnounceUrls is not null)
            {
                foreach (var trackerStr in magnetLink.AnnounceUrls)
                {
                    // Entries that are blank or not absolute URIs are dropped rather than failing
                    // the whole parse.
                    if (!string.IsNullOrWhiteSpace(trackerStr) && Uri.TryCreate(trackerStr, UriKind.Absolute, out Uri? uri))
                    {
                        trackers.Add(uri);
                    }
                }
            }

            // The policy runs before the hash and name are built, so a blocked source returns only
            // a policy reason and no parsed result.
            if (!ValidateTrackersPolicy(trackers, out policyReason))
            {
                return false;
            }

            // The v1 hash is used when present, otherwise v2. The fallback name is "torrent_" plus
            // the first 8 hex characters.
            string hash = magnetLink.InfoHashes.V1OrV2.ToHex();
            string displayName = !string.IsNullOrWhiteSpace(magnetLink.Name)
                ? SecurityValidator.SanitizeFileName(magnetLink.Name, "torrent_" + hash.Substring(0, 8), 200)
                : "torrent_" + hash.Substring(0, 8);

            // The size is not taken from the magnet, so TotalBytes stays null.
            parsed = new ParsedTorrentSource(
                IsMagnet: true,
                RawSource: cleanedSource,
                InfoHash: hash,
                DisplayName: displayName,
                TotalBytes: null,
                Trackers: trackers,
                Magnet: magnetLink);

            return true;
        }

        // --- 2. Local torrent file ---
        string? localPath = null;
        // A relative path is accepted when the file exists and is stored as a full path in
        // RawSource.
        if (File.Exists(cleanedSource) && cleanedSource.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase))
        {
            localPath = Path.GetFullPath(cleanedSource);
        }
        else if (Uri.TryCreate(cleanedSource, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeFile &&
                 uri.LocalPath.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase) && File.Exists(uri.LocalPath))
        {
            localPath = uri.LocalPath;
        }

        if (localPath is not null)
        {
            // Exceptions are caught so that a corrupt torrent does not break the pipeline.
            try
            {
                // Load may throw on a corrupt or unreadable file. The catch below turns that into
                // false with no policy reason.
                var torrent = MonoTorrent.Torrent.Load(localPath);
                var trackers = new List<Uri>();
                if (torrent.AnnounceUrls is not null)
                {
                    // Tiers are flattened into one list in order. Duplicates are kept here;
                    // BuildMagnetUri removes them.
                    foreach (var tier in torrent.AnnounceUrls)
                    {
                        foreach (var trackerStr in tier)
                        {
                            if (!string.IsNullOrWhiteSpace(trackerStr) && Uri.TryCreate(trackerStr, UriKind.Absolute, out Uri? tUri))
                            {
                                trackers.Add(tUri);
                            }
                        }
                    }
                }

                if (!ValidateTrackersPolicy(trackers, out policyReason))
                {
                    return false;
                }

                string hash = torrent.InfoHashes.V1OrV2.ToHex();
                string displayName = !string.IsNullOrWhiteSpace(torrent.Name)
                    ? SecurityValidator.SanitizeFileName(torrent.Name, "torrent_" + hash.Substring(0, 8), 200)
                    : "torrent_" + hash.Substring(0, 8);

                parsed = new ParsedTorrentSource(
                    IsMagnet: false,
                    RawSource: localPath,
                    InfoHash: hash,
                    DisplayName: displayName,
                    TotalBytes: torrent.Size,
                    Trackers: trackers,
                    Torrent: torrent);

                return true;
            }
            catch
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds a standard magnet link from the hash, name, size and trackers.
    /// </summary>
    /// <param name="infoHashHex">The torrent hash in hexadecimal.</param>
    /// <param name="displayName">The file name.</param>
    /// <param name="totalBytes">Total file size in bytes.</param>
    /// <param name="trackers">The trackers.</param>
    /// <returns>The magnet link built.</returns>
    public static string BuildMagnetUri(
        string infoHashHex,
        string? displayName = null,
        long? totalBytes = null,
        IEnumerable<Uri>? trackers = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(infoHashHex);
        // The hash is only trimmed and lowercased, not checked as hex.
        var builder = new StringBuilder("magnet:?xt=urn:btih:" + infoHashHex.Trim().ToLowerInvariant());

        if (!string.IsNullOrWhiteSpace(displayName))
        {
            // The name is percent-escaped, e.g. "My File" becomes "My%20File".
            builder.Append("&dn=").Append(Uri.EscapeDataString(displayName.Trim()));
        }

        // A size of zero or less is left out.
        if (totalBytes.HasValue && totalBytes.Value > 0L)
        {
            builder.Append("&xl=").Append(totalBytes.Value);
        }

        if (trackers is not null)
        {
            // Duplicates are compared by absolute URI ignoring case. The first occurrence keeps
            // its place.
            var addedTrackers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var tracker in trackers)
            {
                if (tracker is not null)
                {
                    string abs = tracker.AbsoluteUri;
                    if (addedTrackers.Add(abs))
                    {
                        builder.Append("&tr=").Append(Uri.EscapeDataString(abs));
                    }
                }
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Turns a local .torrent file into a valid magnet link (for sending in the n8n webhook).
    /// </summary>
    /// <param name="torrentFilePath">Path of the local torrent file.</param>
    /// <param name="magnetUri">The magnet link produced.</param>
    /// <param name="parsed">The parsed source.</param>
    /// <param name="errorMessage">The error message.</param>
    /// <returns>Whether the conversion succeeded.</returns>
    public static bool TryBuildMagnetUriFromTorrentFile(
        string torrentFilePath,
        [NotNullWhen(true)] out string? magnetUri,
        out ParsedTorrentSource? parsed,
        out string? errorMessage)
    {
        magnetUri = null;
        parsed = null;
        errorMessage = null;

        if (!TryParseTorrentSource(torrentFilePath, out parsed, out var policyReason))
        {
            // A blocked tracker gives the policy message. Any other failure gives the generic
            // text.
            errorMessage = policyReason?.GetMessage(null) ?? "Failed to read or validate the .torrent file.";
            return false;
        }

        // A magnet passed here is returned as typed, only trimmed and unquoted.
        if (parsed.IsMagnet)
        {
            magnetUri = parsed.RawSource;
            return true;
        }

        if (string.IsNullOrWhiteSpace(parsed.InfoHash))
        {
            errorMessage = "Torrent file does not contain a valid InfoHash.";
            return false;
        }

        magnetUri = BuildMagnetUri(parsed.InfoHash, parsed.DisplayName, parsed.TotalBytes, parsed.Trackers);
        return true;
    }

    /// <summary>
    /// Rebuilds the magnet link of a download item from its raw link, the torrent file in its temporary folder or its stored hash.
    /// </summary>
    /// <param name="rawUrlOrPath">The stored raw link or source file path.</param>
    /// <param name="fallbackInfoHash">Hash used when there is no source.</param>
    /// <param name="fallbackDisplayName">Final file name from the metadata.</param>
    /// <param name="fallbackTotalBytes">Final size of the torrent.</param>
    /// <param name="tempFolder">Path of the temporary folder holding source.torrent.</param>
    /// <returns>A magnet link ready for use in n8n, or null.</returns>
    public static string? TryBuildMagnetUriForItem(
        string? rawUrlOrPath,
        string? fallbackInfoHash,
        string? fallbackDisplayName,
        long? fallbackTotalBytes = null,
        string? tempFolder = null)
    {
        // Sources are tried in order: a stored magnet, the stored torrent file, source.torrent in
        // the temporary folder, then the stored hash.
        if (!string.IsNullOrWhiteSpace(rawUrlOrPath))
        {
            string raw = rawUrlOrPath.Trim();
            if (raw.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase))
            {
                // A stored magnet is returned as is, without parsing or a policy check.
                return raw;
            }

            // If the file is missing, unreadable or blocked, this falls through to the next
            // source.
            if (TryBuildMagnetUriFromTorrentFile(raw, out string? builtMagnet, out var _, out var _))
            {
                return builtMagnet;
            }
        }

        if (!string.IsNullOrWhiteSpace(tempFolder))
        {
            string tempTorrentPath = Path.Combine(tempFolder, "source.torrent");
            if (File.Exists(tempTorrentPath) && TryBuildMagnetUriFromTorrentFile(tempTorrentPath, out string? tempMagnet, out var _, out var _))
            {
                return tempMagnet;
            }
        }

        if (!string.IsNullOrWhiteSpace(fallbackInfoHash))
        {
            // The magnet built from the stored hash carries no trackers.
            return BuildMagnetUri(fallbackInfoHash, fallbackDisplayName, fallbackTotalBytes);
        }

        return null;
    }

    /// <summary>
    /// Checks the trackers strictly against our ethical use policy.
    /// </summary>
    public static bool ValidateTrackersPolicy(IEnumerable<Uri>? trackers, out PolicyBlockReason? policyReason)
    {
        policyReason = null;
        // A null list passes.
        if (trackers is null)
        {
            return true;
        }

        foreach (var tracker in trackers)
        {
            // Only http and https trackers go through the policy check. Other schemes, such as
            // udp, pass unchecked.
            if (tracker.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                tracker.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                if (!SecurityValidator.CheckEthicalPolicy(tracker, out var reason))
                {
                    policyReason = reason;
                    return false;
                }
            }
        }

        return true;
    }
}
