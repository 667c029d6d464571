/*
 * Runs the external yt-dlp program for one download, turns its console output into
 * DownloadProgress reports, and records the state and final size in the DownloadRepository.
 * YtDlpDownloadOptions carries the per-run choices, and BuildArguments maps them to a command line
 * whose progress template prefixes each progress line with a marker. DownloadMediaAsync marks the
 * item Downloading, starts the process and reads standard output line by line through
 * TryParseProgress. Meanwhile it collects standard error and can run PollFileAsync alongside. A
 * non-zero exit becomes an exception carrying yt-dlp's error text, and on success it stores the
 * size of the file at the destination.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanmeTro.Downloader.Data;

namespace LanmeTro.Downloader.Core;

/// <summary>What one yt-dlp run fetches and how; built by the download engine from the options and the settings.</summary>
public sealed record YtDlpDownloadOptions
{
    public required string Url { get; init; }
    public required string DestinationPath { get; init; }
    /// <summary>
    /// Becomes yt-dlp's -N value: anything below 1 is sent as 1, and PowerSaverMode overrides it
    /// with 1.
    /// </summary>
    public int Connections { get; init; } = 1;
    /// <summary>
    /// Only a positive value adds a rate limit; 500 is sent as "-r 500K", and null or zero adds
    /// nothing.
    /// </summary>
    public int? SpeedLimitKbps { get; init; }
    public string? CookieFilePath { get; init; }
    public string? BrowserCookieSource { get; init; }
    public string? SubtitleLanguages { get; init; }
    public bool PlaylistMode { get; init; }
    public bool EmbedMetadata { get; init; }
    public bool EmbedChapters { get; init; }
    public bool WriteThumbnail { get; init; }
    /// <summary>The user's choice to be notified at the end; yt-dlp itself has no switch for it.</summary>
    public bool SendNotifications { get; init; }
    public string? Referer { get; init; }
    public string? UserAgent { get; init; }
    /// <summary>
    /// Each pair becomes one "--add-header Key:Value" argument, in the dictionary's enumeration
    /// order.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Headers { get; init; }
    public string? YouTubeClient { get; init; }
    /// <summary>
    /// Lowers the started process to BelowNormal priority.
    /// </summary>
    public bool BackgroundMode { get; init; }
    public bool PowerSaverMode { get; init; }
    /// <summary>
    /// Runs PollFileAsync during the download to report the growing file size.
    /// </summary>
    public bool UseChangedPoll { get; init; }
}

/// <summary>Runs the external yt-dlp program for sites that need it and reports its progress.</summary>
public sealed class YtDlpDownloader
{
    /// <summary>
    /// First token of every progress-template line; TryParseProgress ignores any output line that
    /// does not start with it.
    /// </summary>
    private const string ProgressMarker = "lanmetro-progress";
    private readonly string _exePath;
    private readonly string? _ffmpegPath;
    private readonly DownloadRepository _repository;
    /// <summary>
    /// May be null, so every report goes through a null-conditional call.
    /// </summary>
    private readonly IProgress<DownloadProgress>? _progress;

    public YtDlpDownloader(string exePath, string? ffmpegPath, DownloadRepository repository, IProgress<DownloadProgress>? progress)
    {
        _exePath = exePath;
        _ffmpegPath = ffmpegPath;
        _repository = repository;
        _progress = progress;
    }

    /// <summary>The yt-dlp command line for one download (without the program name).</summary>
    private static IReadOnlyList<string> BuildArguments(string url, string destination, YtDlpDownloadOptions options, string? ffmpegPath)
    {
        // "--newline" puts each progress update on its own line so ReadLineAsync sees it. In
        // playlist mode the output path keeps only the destination's folder and names each file by
        // index and title. For example, C:\dl\a.mp4 becomes C:\dl\%(playlist_index)s -
        // %(title)s.%(ext)s.
        List<string> args =
        [
            "--newline",
            "--progress-template",
            $"download:{ProgressMarker} %(progress.downloaded_bytes)s %(progress.total_bytes)s %(progress.total_bytes_estimate)s",
            options.PlaylistMode ? "--yes-playlist" : "--no-playlist",
            "-o",
            options.PlaylistMode
                ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(destination))!, "%(playlist_index)s - %(title)s.%(ext)s")
                : destination,
            "-N",
            (options.PowerSaverMode ? 1 : Math.Max(1, options.Connections)).ToString(CultureInfo.InvariantCulture)
        ];
        if (options.SpeedLimitKbps is > 0) args.AddRange(["-r", $"{options.SpeedLimitKbps.Value}K"]);
        if (!string.IsNullOrWhiteSpace(ffmpegPath)) args.AddRange(["--ffmpeg-location", ffmpegPath]);
        if (!string.IsNullOrWhiteSpace(options.CookieFilePath)) args.AddRange(["--cookies", options.CookieFilePath]);
        if (!string.IsNullOrWhiteSpace(options.BrowserCookieSource)) args.AddRange(["--cookies-from-browser", options.BrowserCookieSource]);
        if (!string.IsNullOrWhiteSpace(options.SubtitleLanguages)) args.AddRange(["--write-subs", "--sub-langs", options.SubtitleLanguages]);
        if (options.EmbedMetadata) args.Add("--embed-metadata");
        if (options.EmbedChapters) args.Add("--embed-chapters");
        if (options.WriteThumbnail) args.Add("--write-thumbnail");
        if (!string.IsNullOrWhiteSpace(options.Referer)) args.AddRange(["--referer", options.Referer]);
        if (!string.IsNullOrWhiteSpace(options.UserAgent)) args.AddRange(["--user-agent", options.UserAgent]);
        if (options.Headers is not null)
        {
            foreach (KeyValuePair<string, string> header in options.Headers) args.AddRange(["--add-header", $"{header.Key}:{header.Value}"]);
        }
        // Passed as a youtube player_client extractor argument, for example
        // "youtube:player_client=web" for the value "web".
        if (!string.IsNullOrWhiteSpace(options.YouTubeClient)) args.AddRange(["--extractor-args", $"youtube:player_client={options.YouTubeClient}"]);
        // "--" ends option parsing, so a URL that begins with "-" is not read as a yt-dlp option.
        args.AddRange(["--", url]);
        return args;
    }

    public async Task DownloadMediaAsync(Guid itemId, string url, string destination, YtDlpDownloadOptions options, CancellationToken ct)
    {
        // Both streams are redirected as UTF-8. Each argument goes into ArgumentList separately,
        // so values with spaces or quotes need no manual quoting.
        ProcessStartInfo start = new(_exePath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        foreach (string argument in BuildArguments(url, destination, options, _ffmpegPath)) start.ArgumentList.Add(argument);

        // yt-dlp writes into this folder, so it must exist before the process starts; in playlist
        // mode it is also the output folder.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        await _repository.SetStateAsync(itemId, StoredDownloadStatus.Downloading, null, ct).ConfigureAwait(false);
        using Process process = Process.Start(start) ?? throw new InvalidOperationException($"Could not start '{_exePath}'.");
        if (options.BackgroundMode) process.PriorityClass = ProcessPriorityClass.BelowNormal;

        StringBuilder errors = new();
        // Standard error arrives on a pool thread through this event, hence the lock. Draining it
        // keeps the stream from filling up while standard output is read.
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (errors) errors.AppendLine(e.Data); };
        process.BeginErrorReadLine();
        using CancellationTokenSource pollStop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task poll = options.UseChangedPoll ? PollFileAsync(destination, pollStop.Token) : Task.CompletedTask;
        try
        {
            string? line;
            // The loop ends when yt-dlp closes its standard output. Lines that are not progress
            // lines are skipped.
            while ((line = await process.StandardOutput.ReadLineAsync(ct).ConfigureAwait(false)) is not null)
            {
                if (TryParseProgress(line) is { } report) _progress?.Report(report);
            }
            // Waiting for exit makes ExitCode readable below.
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kill throws InvalidOperationException if the process has already exited; that case
            // is ignored so the cancellation still propagates.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
        finally
        {
            pollStop.Cancel();
            // PollFileAsync ends by throwing OperationCanceledException from its delay, which is
            // the expected way for it to stop.
            try { await poll.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }

        if (process.ExitCode != 0)
        {
            string stderr;
            lock (errors) stderr = errors.ToString();
            // Keeps only lines starting with "ERROR". If there are none, the whole trimmed stderr
            // is used, and if that is empty, a message with the exit code.
            string[] errorLines = [.. stderr.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("ERROR", StringComparison.Ordinal))];
            string message = errorLines.Length > 0 ? string.Join(Environment.NewLine, errorLines) : stderr.Trim();
            throw new InvalidOperationException(message.Length > 0 ? message : $"yt-dlp exited with code {process.ExitCode}.");
        }

        // The size is stored both through UpdateMetadataAsync and as the downloaded byte count,
        // then reported as size of size, which is complete. If nothing exists at the destination
        // path, as with playlist names built from the template, nothing is recorded.
        if (File.Exists(destination))
        {
            long size = new FileInfo(destination).Length;
            await _repository.UpdateMetadataAsync(itemId, size, false, null, null, ct).ConfigureAwait(false);
            await _repository.UpdateDownloadedBytesAsync(itemId, size, ct).ConfigureAwait(false);
            _progress?.Report(new DownloadProgress(size, size, "Downloading"));
        }
    }

    /// <summary>Reads one line written through the progress template ("marker downloaded total estimate", "NA" when unknown).</summary>
    private static DownloadProgress? TryParseProgress(string line)
    {
        // For "lanmetro-progress 1048576 NA 5242880", received is 1048576. The exact total "NA"
        // fails to parse, so the estimate 5242880 becomes the total. Values are parsed as doubles
        // and truncated to long.
        string[] parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 4 || parts[0] != ProgressMarker || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double received))
        {
            return null;
        }
        long? total = double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double exact) ? (long)exact
            : double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double estimate) ? (long)estimate
            : null;
        return new DownloadProgress((long)received, total, "Downloading");
    }

    /// <summary>Reports the size of the growing file (yt-dlp's ".part" file, then the final one) whenever it changed.</summary>
    private async Task PollFileAsync(string destination, CancellationToken ct)
    {
        // Starts at -1 so the first existing size is always reported.
        long last = -1;
        while (!ct.IsCancellationRequested)
        {
            // Throws OperationCanceledException when the token is cancelled, which ends the loop.
            await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
            // The ".part" file is checked first; the final name is used once it is gone.
            string path = File.Exists(destination + ".part") ? destination + ".part" : destination;
            FileInfo file = new(path);
            // A missing file yields -1 and is not reported. The total is unknown here, so it is
            // sent as null.
            long size = file.Exists ? file.Length : -1;
            if (size >= 0 && size != last)
            {
                last = size;
                _progress?.Report(new DownloadProgress(size, null, "Downloading"));
            }
        }
    }
}
