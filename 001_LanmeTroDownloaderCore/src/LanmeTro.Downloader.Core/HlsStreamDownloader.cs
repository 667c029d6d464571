/*
 * Downloads an HLS stream into one file. ReadPlaylistAsync fetches the playlist and checks its
 * header. If it is a master playlist, ParseVariants and SelectVariant pick one variant, and any
 * requested subtitle track is saved from the master text first. The variant's media playlist then
 * replaces the master. ParseSegments turns the media playlist into an ordered list of segment
 * addresses. Up to _connections segments are fetched at once into numbered part files in the
 * folder, then joined in index order into the destination while a SHA-256 is computed. Part files
 * stay on disk, so a rerun into the same folder fetches only the missing ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LanmeTro.Downloader.Data;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Downloads an HLS stream: reads the playlist (a master playlist picks one variant), fetches the media
/// segments in parallel into the temporary folder and joins them, in playlist order, into one file.
/// </summary>
public sealed partial class HlsStreamDownloader
{
    /// <summary>
    /// 128 KiB, used both for the network copy of each segment and for reading part files during
    /// assembly.
    /// </summary>
    private const int BufferSize = 131072;
    private readonly DownloadRepository _repository;
    private readonly HttpClient _client;
    private readonly TokenBucketLimiter _limiter;
    private readonly bool _flushToDisk;
    private readonly int _connections;

    public HlsStreamDownloader(DownloadRepository repository, HttpClient client, TokenBucketLimiter limiter, bool flushToDisk, int connections)
    {
        _repository = repository;
        _client = client;
        _limiter = limiter;
        _flushToDisk = flushToDisk;
        // A value of 0 or below becomes 1. Parallel.ForEachAsync rejects 0, and -1 would mean no
        // limit at all.
        _connections = Math.Max(1, connections);
    }

    public async Task<HlsDownloadResult> DownloadAsync(
        Guid itemId,
        Uri address,
        string destination,
        string folder,
        string? qualitySelection,
        string? subtitleLanguage,
        IProgress<DownloadProgress>? progress,
        CancellationToken ct)
    {
        Stopwatch clock = Stopwatch.StartNew();
        Uri playlistUri = address;
        string playlist = await ReadPlaylistAsync(playlistUri, ct).ConfigureAwait(false);
        // Only a master playlist carries this tag. Subtitles are looked up in the master text
        // before it is replaced by the variant's playlist.
        if (playlist.Contains("#EXT-X-STREAM-INF", StringComparison.Ordinal))
        {
            HlsVariantStream variant = SelectVariant(ParseVariants(playlist, playlistUri), qualitySelection);
            if (!string.IsNullOrWhiteSpace(subtitleLanguage))
            {
                await DownloadSubtitlesAsync(playlist, playlistUri, subtitleLanguage.Trim(), destination, ct).ConfigureAwait(false);
            }
            // The variant's address is already absolute, so the segment addresses that follow
            // resolve against the variant playlist, not the master.
            playlistUri = variant.Uri;
            playlist = await ReadPlaylistAsync(playlistUri, ct).ConfigureAwait(false);
        }

        IReadOnlyList<Uri> segments = ParseSegments(playlist, playlistUri);
        if (segments.Count == 0)
        {
            throw new InvalidDataException("The HLS playlist lists no media segments.");
        }

        Directory.CreateDirectory(folder);
        // The state changes only after the playlists parse and list segments, so an unreadable or
        // empty playlist throws before any state is written here.
        await _repository.SetStateAsync(itemId, StoredDownloadStatus.Downloading, null, ct).ConfigureAwait(false);
        // Shared by all parallel bodies and updated only through Interlocked.Add.
        long received = 0;
        ParallelOptions parallel = new() { MaxDegreeOfParallelism = _connections, CancellationToken = ct };
        await Parallel.ForEachAsync(Enumerable.Range(0, segments.Count), parallel, async (index, token) =>
        {
            // The file name depends only on the index, so assembly follows playlist order whatever
            // order the downloads finish in.
            string partPath = SegmentPath(folder, index);
            if (!File.Exists(partPath))
            {
                // A segment is renamed to its final name only once complete, so a rerun skips finished ones.
                string partialPath = partPath + ".partial";
                using HttpResponseMessage response = await _client.GetAsync(segments[index], HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                // A non-success status throws before the .partial file is created.
                // Parallel.ForEachAsync then cancels the remaining segments and rethrows.
                response.EnsureSuccessStatusCode();
                await using (Stream source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                await using (FileStream target = new(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, true))
                {
                    byte[] buffer = new byte[BufferSize];
                    int read;
                    while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                    {
                        // The limiter is charged for every chunk before it is written. Because all
                        // parallel segments share it, it caps their combined rate.
                        await _limiter.WaitAsync(read, token).ConfigureAwait(false);
                        await target.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                    }
                    await target.FlushAsync(token).ConfigureAwait(false);
                    if (_flushToDisk) target.Flush(true);
                }
                File.Move(partialPath, partPath, true);
            }
            // The size is taken from disk, so segments reused from an earlier run also count. The
            // total is null because the stream length is unknown, and reports from parallel bodies
            // can arrive out of order.
            long done = Interlocked.Add(ref received, new FileInfo(partPath).Length);
            progress?.Report(new DownloadProgress(done, null, "Downloading"));
        }).ConfigureAwait(false);

        await _repository.SetStateAsync(itemId, StoredDownloadStatus.Assembling, null, ct).ConfigureAwait(false);
        // Writing to a side file and moving it at the end means the destination only appears once
        // it is complete. An existing destination is overwritten.
        string assembling = destination + ".assembling";
        long totalBytes = 0;
        using IncrementalHash sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (FileStream output = new(assembling, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true))
        {
            byte[] buffer = new byte[BufferSize];
            for (int index = 0; index < segments.Count; index++)
            {
                await using FileStream input = new(SegmentPath(folder, index), FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, true);
                int read;
                while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    // The hash is fed the same bytes in the same order as the output, so it is the
                    // SHA-256 of the final file.
                    sha256.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    totalBytes += read;
                }
            }
            await output.FlushAsync(ct).ConfigureAwait(false);
            if (_flushToDisk) output.Flush(true);
        }
        File.Move(assembling, destination, true);
        progress?.Report(new DownloadProgress(totalBytes, totalBytes, "Downloading"));
        // The hash is returned as lowercase hex.
        return new HlsDownloadResult(destination, totalBytes, segments.Count, clock.Elapsed, Convert.ToHexStringLower(sha256.GetHashAndReset()));
    }

    private async Task<string> ReadPlaylistAsync(Uri uri, CancellationToken ct)
    {
        string text = await _client.GetStringAsync(uri, ct).ConfigureAwait(false);
        // A leading BOM and whitespace are ignored before the header check.
        if (!text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith("#EXTM3U", StringComparison.Ordinal))
        {
            throw new InvalidDataException($"'{uri}' is not an HLS playlist (#EXTM3U header missing).");
        }
        return text;
    }

    /// <summary>
    /// D5 gives names such as "hls_00042.part". Indexes above 99999 simply get wider names.
    /// </summary>
    private static string SegmentPath(string folder, int index) => Path.Combine(folder, $"hls_{index:D5}.part");

    /// <summary>
    /// Trimming also drops the "\r" of CRLF lines, and blank lines are removed.
    /// </summary>
    private static IEnumerable<string> Lines(string playlist) =>
        playlist.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0);

    private static Dictionary<string, string> ParseAttributes(string tagLine)
    {
        Dictionary<string, string> attributes = new(StringComparer.OrdinalIgnoreCase);
        // Only the text after the first colon is parsed. Quoted values may contain commas. For
        // example, BANDWIDTH=1280000,CODECS="avc1,mp4a" gives BANDWIDTH "1280000" and CODECS
        // "avc1,mp4a", without quotes. Keys are matched case-insensitively.
        foreach (Match match in AttributePattern().Matches(tagLine[(tagLine.IndexOf(':') + 1)..]))
        {
            attributes[match.Groups[1].Value] = match.Groups[2].Value.Trim('"');
        }
        return attributes;
    }

    private static List<HlsVariantStream> ParseVariants(string playlist, Uri baseUri)
    {
        List<HlsVariantStream> variants = [];
        // This holds the attributes of the last STREAM-INF tag until the next non-tag line, which
        // is that variant's address.
        Dictionary<string, string>? pending = null;
        foreach (string line in Lines(playlist))
        {
            if (line.StartsWith("#EXT-X-STREAM-INF:", StringComparison.Ordinal))
            {
                pending = ParseAttributes(line);
            }
            else if (pending is not null && !line.StartsWith('#'))
            {
                // A missing or unparsable BANDWIDTH becomes 0.
                int.TryParse(pending.GetValueOrDefault("BANDWIDTH"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int bandwidth);
                variants.Add(new HlsVariantStream(new Uri(baseUri, line), bandwidth, pending.GetValueOrDefault("RESOLUTION") ?? ""));
                pending = null;
            }
        }
        return variants;
    }

    /// <summary>"best"/empty: highest bandwidth; "worst": lowest; a height ("720", "720p", "1280x720"): the best variant not above it.</summary>
    private static HlsVariantStream SelectVariant(List<HlsVariantStream> variants, string? selection)
    {
        if (variants.Count == 0) throw new InvalidDataException("The HLS master playlist lists no variant streams.");
        // Variants are ordered by height from the RESOLUTION text after the "x", then by
        // bandwidth. A missing resolution counts as height 0, so those variants sort last.
        List<HlsVariantStream> byQuality = [.. variants.OrderByDescending(Height).ThenByDescending(v => v.Bandwidth)];
        string wanted = selection?.Trim().ToLowerInvariant() ?? "";
        // "best" and "worst" look only at bandwidth, not at resolution.
        if (wanted is "" or "best") return variants.MaxBy(v => v.Bandwidth)!;
        if (wanted is "worst") return variants.MinBy(v => v.Bandwidth)!;
        // The trailing digits are the height: "1280x720" and "720p" both give 720.
        Match height = Regex.Match(wanted, @"(\d+)p?$");
        if (!height.Success) throw new ArgumentException($"Unknown HLS quality selection '{selection}'.", nameof(selection));
        int maxHeight = int.Parse(height.Groups[1].Value, CultureInfo.InvariantCulture);
        // With heights 1080, 720 and 480, "800" picks the 720 variant. "240" matches none of them
        // and falls back to the last entry, the lowest one.
        return byQuality.FirstOrDefault(v => Height(v) <= maxHeight) ?? byQuality[^1];

        static int Height(HlsVariantStream v) =>
            int.TryParse(v.Resolution.Split('x', 'X').LastOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int h) ? h : 0;
    }

    private static List<Uri> ParseSegments(string playlist, Uri baseUri)
    {
        List<Uri> segments = [];
        foreach (string line in Lines(playlist))
        {
            // METHOD=NONE is allowed. Any other method, or a key tag with no METHOD, stops the
            // download.
            if (line.StartsWith("#EXT-X-KEY:", StringComparison.Ordinal) &&
                !string.Equals(ParseAttributes(line).GetValueOrDefault("METHOD"), "NONE", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Encrypted HLS streams (#EXT-X-KEY) are not supported.");
            }
            // The init section is placed where its tag appears, ahead of the media segments that
            // follow it. A map tag with no URI is skipped.
            if (line.StartsWith("#EXT-X-MAP:", StringComparison.Ordinal) && ParseAttributes(line).GetValueOrDefault("URI") is { } init)
            {
                segments.Add(new Uri(baseUri, init)); // initialisation section of fragmented-MP4 streams
            }
            else if (!line.StartsWith('#'))
            {
                segments.Add(new Uri(baseUri, line));
            }
        }
        return segments;
    }

    /// <summary>Saves the master playlist's subtitle track in the given language as "name.lang.vtt" beside the file.</summary>
    private async Task DownloadSubtitlesAsync(string master, Uri masterUri, string language, string destination, CancellationToken ct)
    {
        // The first subtitle rendition whose LANGUAGE matches case-insensitively and that has a
        // URI is used. If there is none, nothing is written and the download goes on.
        Dictionary<string, string>? track = Lines(master)
            .Where(line => line.StartsWith("#EXT-X-MEDIA:", StringComparison.Ordinal))
            .Select(ParseAttributes)
            .FirstOrDefault(a => string.Equals(a.GetValueOrDefault("TYPE"), "SUBTITLES", StringComparison.OrdinalIgnoreCase) &&
                                 a.ContainsKey("URI") &&
                                 string.Equals(a.GetValueOrDefault("LANGUAGE"), language, StringComparison.OrdinalIgnoreCase));
        if (track is null) return;

        Uri subtitleUri = new(masterUri, track["URI"]);
        string subtitlePlaylist = await ReadPlaylistAsync(subtitleUri, ct).ConfigureAwait(false);
        System.Text.StringBuilder text = new();
        foreach (Uri cue in ParseSegments(subtitlePlaylist, subtitleUri))
        {
            // Line endings are normalised so that the blank line closing the header can be found
            // as "\n\n".
            string part = (await _client.GetStringAsync(cue, ct).ConfigureAwait(false)).Replace("\r\n", "\n");
            // Every WebVTT segment repeats the header block; keep only the first one.
            int body = part.IndexOf("\n\n", StringComparison.Ordinal);
            // The first segment keeps its header. For later ones, "WEBVTT\n…\n\n00:00.000 --> …"
            // is kept from "00:00.000" on. A segment with no blank line is appended whole.
            bool repeatedHeader = text.Length > 0 && part.StartsWith("WEBVTT", StringComparison.Ordinal) && body >= 0;
            text.Append(repeatedHeader ? part[(body + 2)..] : part).Append('\n');
        }
        // For example, "C:\v\movie.mp4" with language "en" gives "C:\v\movie.en.vtt".
        string subtitlePath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(destination))!, $"{Path.GetFileNameWithoutExtension(destination)}.{language}.vtt");
        await File.WriteAllTextAsync(subtitlePath, text.ToString(), ct).ConfigureAwait(false);
    }

    [GeneratedRegex("([A-Z0-9-]+)=(\"[^\"]*\"|[^,]*)", RegexOptions.CultureInvariant)]
    private static partial Regex AttributePattern();
}
