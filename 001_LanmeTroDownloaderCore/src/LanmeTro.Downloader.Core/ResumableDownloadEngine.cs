/*
 * Downloads one remote resource to a destination path and stores progress in the repository so an
 * interrupted download can resume. DownloadAsync first probes the server with a one-byte range
 * GET. HLS and DASH jobs go to HlsStreamDownloader and yt-dlp jobs go to YtDlpDownloader. A
 * range-capable resource of known size is split into segments that parallel workers claim from the
 * repository; anything else is streamed once from byte zero. Part files are then checked for
 * gap-free coverage, joined into a temporary file, size-checked and moved onto the destination.
 * Every download shares the global limiter and the per-host semaphores, while per-item limiters
 * and speed limits queued before a download starts are coordinated under one lock.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LanmeTro.Downloader.Data;

namespace LanmeTro.Downloader.Core;

public sealed class ResumableDownloadEngine : IDisposable
{
    /// <summary>
    /// 128 KiB, used both as the read buffer and as the FileStream buffer in the segment and
    /// sequential paths.
    /// </summary>
    private const int BufferSize = 131072;
    private readonly DownloadRepository _repository;
    private readonly DownloaderSettings _settings;
    private readonly HttpClient _client;
    /// <summary>
    /// One limiter per item, keyed by ItemId and created by DownloadAsync; UpdateSpeedLimit retunes
    /// an entry here while that download is running.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TokenBucketLimiter> _downloadLimiters = new();
    /// <summary>
    /// Shared by every download; each chunk read waits on this limiter first and then on its item's
    /// limiter, so both caps hold at once.
    /// </summary>
    private readonly TokenBucketLimiter _globalLimiter;
    /// <summary>
    /// Host names are compared without regard to case, and GetHostSemaphore also lowercases the
    /// key, so "Example.com" and "example.com" share one gate.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _hostSemaphores = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _pendingSpeedLimits and the check in UpdateSpeedLimit, so a limit set just before a
    /// download registers its limiter is either applied directly or queued, and is not dropped.
    /// </summary>
    private readonly object _limiterSync = new();
    /// <summary>
    /// Limits requested for items whose download has not started yet; -1 stands for "no limit"
    /// because the value type is a plain int.
    /// </summary>
    private readonly Dictionary<Guid, int> _pendingSpeedLimits = new();
    /// <summary>
    /// Set only when the DNS-over-HTTPS branch in the constructor is taken; disposed in Dispose.
    /// </summary>
    private readonly DnsOverHttpsResolver? _dohResolver;
    private bool _disposed;

    public ResumableDownloadEngine(DownloadRepository repository, DownloaderSettings settings, HttpMessageHandler? customHandler = null)
    {
        _repository = repository;
        _settings = settings;
        // The global limiter starts at the limit the speed schedule gives for the local time of
        // construction; later changes arrive only through UpdateGlobalSpeedLimit.
        _globalLimiter = new(SpeedLimiterScheduleService.GetEffectiveSpeedLimitKbps(settings, DateTime.Now));

        // With decompression off, the bytes written to disk are the bytes on the wire, which the
        // byte offsets in Range requests and the size checks rely on.
        HttpMessageHandler innerHandler = customHandler ?? new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
            AllowAutoRedirect = true,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10)
        };

        // Proxy and DNS-over-HTTPS are applied only to the handler built here, never to a custom
        // handler. A proxy that parses as an absolute URI takes precedence, so DoH is used only
        // when no such proxy is set and ShouldBypassDoHForProxy returns false for the proxy
        // address.
        if (customHandler is null && !string.IsNullOrWhiteSpace(settings.ProxyAddress)
            && Uri.TryCreate(settings.ProxyAddress.Trim(), UriKind.Absolute, out Uri? proxyUri)
            && innerHandler is SocketsHttpHandler socketsHandler)
        {
            var proxy = new WebProxy(proxyUri);
            if (!string.IsNullOrWhiteSpace(settings.ProxyUsername))
            {
                proxy.Credentials = new NetworkCredential(settings.ProxyUsername, string.Empty);
            }
            socketsHandler.Proxy = proxy;
            socketsHandler.UseProxy = true;
        }
        else if (customHandler is null && settings.EnableDnsOverHttps
            && !DnsOverHttpsResolver.ShouldBypassDoHForProxy(settings.ProxyAddress)
            && innerHandler is SocketsHttpHandler dohHandler)
        {
            // Connect to the addresses the DoH resolver gives for the request's host.
            DnsOverHttpsResolver resolver = _dohResolver = new(null, DnsOverHttpsResolver.ResolveProviderEndpoint(settings.DnsOverHttpsProvider, settings.CustomDnsOverHttpsEndpoint));
            // Replaces the handler's own name resolution: the host is resolved to IPv4 addresses
            // through DoH, and the socket connects to that address list on the requested port. On
            // any failure the socket is disposed and the exception is rethrown to the handler.
            dohHandler.ConnectCallback = async (context, ct) =>
            {
                IReadOnlyList<IPAddress> addresses = await resolver.ResolveIPv4Async(context.DnsEndPoint.Host, ct).ConfigureAwait(false);
                Socket socket = new(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    await socket.ConnectAsync([.. addresses], context.DnsEndPoint.Port, ct).ConfigureAwait(false);
                    // ownsSocket true ties the socket's lifetime to the returned stream, so the
                    // handler closes both together.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            };
        }

        // The timeout is infinite because a body can stream for hours; cancellation tokens end
        // requests instead. HTTP/3 is requested, and lower versions are allowed when the server or
        // network can't provide it.
        _client = new(innerHandler)
        {
            Timeout = Timeout.InfiniteTimeSpan,
            DefaultRequestVersion = HttpVersion.Version30,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
    }

    /// <summary>
    /// A non-positive request falls back to DefaultConnections, then the value is clamped to [1,
    /// ceiling]. Example with default 8 and ceiling 16: 0 gives 8, 32 gives 16, 3 gives 3.
    /// </summary>
    public static int ResolveEffectiveConnectionCount(int requestedConnections, DownloaderSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        int ceiling = settings.EffectiveMaxConnectionsCeiling;
        int requested = requestedConnections > 0 ? requestedConnections : settings.DefaultConnections;
        return Math.Clamp(requested, 1, ceiling);
    }

    /// <summary>
    /// Reads Retry-After as either a delay or an absolute date and clamps the result to 50 ms..60
    /// s. For example, 120 s becomes 60 s and 10 ms becomes 50 ms. It returns null when the header
    /// is absent, the delay is not positive, or the date is already past. nowUtc lets the caller
    /// fix the clock used for the date form.
    /// </summary>
    public static TimeSpan? ParseRetryAfterDelay(HttpResponseHeaders? headers, DateTimeOffset? nowUtc = null)
    {
        RetryConditionHeaderValue? retryAfter = headers?.RetryAfter;
        if (retryAfter is null) return null;

        if (retryAfter.Delta is { } delta && delta > TimeSpan.Zero)
        {
            return TimeSpan.FromMilliseconds(Math.Clamp(delta.TotalMilliseconds, 50.0, 60000.0));
        }

        if (retryAfter.Date is { } date)
        {
            TimeSpan remaining = date - (nowUtc ?? DateTimeOffset.UtcNow);
            if (remaining > TimeSpan.Zero)
            {
                return TimeSpan.FromMilliseconds(Math.Clamp(remaining.TotalMilliseconds, 50.0, 60000.0));
            }
        }

        return null;
    }

    /// <summary>
    /// Takes Retry-After from the response without the 50 ms..60 s clamp, hands it to the core
    /// overload, then caps the result at maxDelayMs. For example, Retry-After 120 s returns 120 s
    /// from the core overload, which is cut to the default 60000 ms.
    /// </summary>
    public static TimeSpan ComputeBackoffDelay(
        HttpResponseMessage?   response,
        int            attempt,
        int            baseDelayMs = 1000,
        int            maxDelayMs  = 60000,
        bool           includeJitter = true)
    {
        TimeSpan? retryAfter =  null;
        if (response?.Headers.RetryAfter is not null)
        {
            if (response.Headers.RetryAfter.Delta.HasValue)
            {
                retryAfter = response.Headers.RetryAfter.Delta.Value;
            }
            else if (response.Headers.RetryAfter.Date.HasValue)
            {
                // A date in the past leaves retryAfter null, so the exponential schedule is used
                // instead.
                TimeSpan waitDate = response.Headers.RetryAfter.Date.Value - DateTimeOffset.UtcNow;
                if (waitDate > TimeSpan.Zero) retryAfter = waitDate;
            }
        }

        TimeSpan computed = ComputeBackoffDelay(attempt, baseDelayMs, retryAfter, includeJitter);
        return computed.TotalMilliseconds > maxDelayMs
            ? TimeSpan.FromMilliseconds(maxDelayMs)
            : computed;
    }

    /// <summary>
    /// A positive retryAfter is returned unchanged with no cap here. Otherwise the delay is base ×
    /// 2^(attempt−1), capped at 15000 ms, plus jitter. For example, base 1000 and attempt 3 give
    /// 4000 ms plus 10..249 ms, and attempt 5 gives 16000, which is cut to 15000 before jitter.
    /// </summary>
    public static TimeSpan ComputeBackoffDelay(int attempt, int baseDelayMs, TimeSpan? retryAfter = null, bool includeJitter = true)
    {
        if (retryAfter.HasValue && retryAfter.Value.TotalMilliseconds > 0)
        {
            return retryAfter.Value;
        }

        // Attempts at or below 1 use factor 1, and a base below 1 ms is raised to 1. Jitter is
        // added after the 15000 ms cap, so the result can slightly exceed it.
        double baseDelay = Math.Min(15000, Math.Max(1, baseDelayMs) * Math.Pow(2, Math.Max(0, attempt - 1)));
        if (includeJitter && baseDelayMs >= 50)
        {
            // Random.Next excludes its upper bound, so a base of 50 ms adds 10..49 ms of jitter.
            baseDelay += Random.Shared.Next(10, Math.Min(250, baseDelayMs));
        }
        return TimeSpan.FromMilliseconds(baseDelay);
    }

    /// <summary>
    /// Throws FileNotFoundException when the file is missing, otherwise InvalidDataException on a
    /// size mismatch. AssembleAsync passes no encoding and isChunked false, so there only the
    /// empty-file check (unknown size) or the exact-match check applies.
    /// </summary>
    public static void VerifyFinalFileSize(string filePath, long? expectedContentLength, string? contentEncoding = null, bool isChunked = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Assembled destination file does not exist.", filePath);
        }

        long actualFileSize = new FileInfo(filePath).Length;

        // 1. If request was chunked or Content-Length is missing/0, ensure file is not empty
        if (isChunked || (!expectedContentLength.HasValue || expectedContentLength.Value <= 0))
        {
            if (actualFileSize == 0)
            {
                throw new InvalidDataException("Downloaded file is empty (0 bytes).");
            }
            return; // Cannot verify exact size without Content-Length
        }

        // 2. Handle transport-level compression (decompression scenarios)
        if (!string.IsNullOrWhiteSpace(contentEncoding) && !contentEncoding.Equals("identity", StringComparison.OrdinalIgnoreCase))
        {
            // Final file is decompressed, so it should be larger than or equal to Content-Length
            if (actualFileSize < expectedContentLength.Value)
            {
                throw new InvalidDataException(
                    $"حجم الملف النهائي ({actualFileSize:N0} بايت) أصغر من حجم النقل المضغوط ({expectedContentLength.Value:N0} بايت).\n" +
                    $"Final file size ({actualFileSize:N0} bytes) is smaller than compressed wire transfer ({expectedContentLength.Value:N0} bytes).");
            }
            return;
        }

        // 3. Standard exact byte matching
        if (actualFileSize != expectedContentLength.Value)
        {
            throw new InvalidDataException(
                $"حجم الملف النهائي ({actualFileSize:N0} بايت) لا يطابق الحجم المتوقع من الخادم Content-Length ({expectedContentLength.Value:N0} بايت).\n" +
                $"Final file size ({actualFileSize:N0} bytes) does not match Content-Length ({expectedContentLength.Value:N0} bytes).");
        }
    }

    /// <summary>
    /// Files under the item's stored TempFolder, or under TemporaryDirectory/&lt;ItemId as 32 hex
    /// digits&gt;. The stored SavePath wins over request.Destination, so a resumed item keeps its
    /// original target.
    /// </summary>
    public async Task<Guid> DownloadAsync(DownloadRequest request, DurableDownloadOptions? options = null, IProgress<DownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        options ??= new();
        DownloadItemEntity? item = await _repository.FindByIdAsync(options.ItemId, cancellationToken).ConfigureAwait(false);
        string folder = item?.TempFolder
            ?? Path.Combine(_settings.TemporaryDirectory, options.ItemId.ToString("N"));
        string destination = item?.SavePath
            ?? request.Destination
            ?? throw new InvalidOperationException("Resumable downloads require DownloadRequest.Destination.");
        // The limiter starts at options.SpeedLimitKbps. A queued limit from UpdateSpeedLimit then
        // overrides it, with -1 mapped back to null, meaning unlimited.
        TokenBucketLimiter limiter = _downloadLimiters.GetOrAdd(options.ItemId, _ => new TokenBucketLimiter(options.SpeedLimitKbps));
        lock (_limiterSync)
        {
            if (_pendingSpeedLimits.Remove(options.ItemId, out int pendingLimit))
            {
                limiter.SetLimit(pendingLimit < 0 ? null : pendingLimit);
            }
        }

        // The probe runs for every protocol; a non-success probe status throws here before any
        // protocol branch is chosen.
        await _repository.SetStateAsync(options.ItemId, StoredDownloadStatus.Preparing, null, cancellationToken).ConfigureAwait(false);
        (bool resumable, long? total, string? etag, DateTimeOffset? modified) = await ProbeAsync(request, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        if (options.Protocol is DownloadProtocol.Hls or DownloadProtocol.Dash)
        {
            // The HLS/DASH downloader writes the destination itself. Its total byte count is
            // stored as both size and downloaded bytes, and no segment assembly follows.
            int effectiveHlsConnections = ResolveEffectiveConnectionCount(options.Connections, _settings);
            HlsStreamDownloader hls = new(_repository, _client, limiter, _settings.FlushCheckpointsToDisk, effectiveHlsConnections);
            HlsDownloadResult result = await hls.DownloadAsync(options.ItemId, request.Address, destination, folder, options.HlsQualitySelection, options.HlsSubtitleLanguage, progress, cancellationToken).ConfigureAwait(false);
            await _repository.UpdateMetadataAsync(options.ItemId, result.TotalBytes, false, null, null, cancellationToken).ConfigureAwait(false);
            await _repository.UpdateDownloadedBytesAsync(options.ItemId, result.TotalBytes, cancellationToken).ConfigureAwait(false);
            await _repository.SetStateAsync(options.ItemId, StoredDownloadStatus.Completed, null, cancellationToken).ConfigureAwait(false);
            return options.ItemId;
        }
        if (options.Protocol == DownloadProtocol.YtDlpMedia)
        {
            // An empty YtDlpPath setting falls back to the bare executable name "yt-dlp".
            string downloaderPath = string.IsNullOrWhiteSpace(_settings.YtDlpPath)
                ? "yt-dlp"
                : _settings.YtDlpPath!;
            YtDlpDownloader ytdlp = new(downloaderPath, _settings.FfmpegPath, _repository, progress);
            int ytDlpConnections = ResolveEffectiveConnectionCount(options.Connections, _settings);
            YtDlpDownloadOptions metadataOptions = new()
            {
                Url = request.Address.ToString(),
                DestinationPath = destination,
                Connections = ytDlpConnections,
                SpeedLimitKbps = options.SpeedLimitKbps,
                CookieFilePath = _settings.CookieFilePath,
                BrowserCookieSource = _settings.BrowserCookieSource,
                SubtitleLanguages = options.SubtitleLanguages,
                PlaylistMode = options.YtDlpPlaylistMode,
                EmbedMetadata = _settings.EmbedMetadata,
                EmbedChapters = _settings.EmbedChapters,
                WriteThumbnail = _settings.WriteThumbnail,
                SendNotifications = _settings.SendNotifications,
                Referer = request.Referer,
                UserAgent = request.UserAgent,
                Headers = request.Headers,
                YouTubeClient = _settings.YouTubeClient,
                BackgroundMode = options.BackgroundMode,
                PowerSaverMode = options.PowerSaverMode,
                UseChangedPoll = _settings.UseYtDlpChangedPoll
            };
            // yt-dlp manages its own output and progress; the item is marked Completed without the
            // assembly or size checks used below.
            await ytdlp.DownloadMediaAsync(options.ItemId, request.Address.ToString(), destination, metadataOptions, cancellationToken).ConfigureAwait(false);
            await _repository.SetStateAsync(options.ItemId, StoredDownloadStatus.Completed, null, cancellationToken).ConfigureAwait(false);
            return options.ItemId;
        }
        // The segmented path needs a 206 probe answer with a known instance length; everything
        // else streams sequentially.
        if (resumable && total.HasValue)
        {
            // Last-Modified is rebuilt from its date and time fields down to whole seconds,
            // dropping sub-second ticks.
            await _repository.UpdateMetadataAsync(options.ItemId, total, true, etag, modified.HasValue ? new DateTimeOffset(modified.Value.Year, modified.Value.Month, modified.Value.Day, modified.Value.Hour, modified.Value.Minute, modified.Value.Second, modified.Value.Offset) : null, cancellationToken).ConfigureAwait(false);
            IReadOnlyList<DownloadSegmentEntity> existing = await _repository.GetSegmentsAsync(options.ItemId, cancellationToken).ConfigureAwait(false);
            // Segments are planned only on the first run; on resume, the stored segment rows and
            // their part files are reused as they are.
            if (existing.Count == 0)
            {
                int requestedConnections = ResolveEffectiveConnectionCount(options.Connections, _settings);
                long minSegmentSize = _settings.MinimumSegmentBytes;
                // Ceiling division keeps each segment at least MinimumSegmentBytes long. Example:
                // total 10,485,760 and minimum 4,194,304 give 3, so 8 requested connections become
                // 3 ranges; any total below the minimum gives 1.
                long maxConnectionsBySize = (total.Value + minSegmentSize - 1) / minSegmentSize;
                int connections = (int)Math.Min(requestedConnections, Math.Max(1L, maxConnectionsBySize));
                IReadOnlyList<ByteRange> planned = _settings.SegmentPlanner.CreateRanges(total.Value, connections);
                for (int index = 0; index < planned.Count; index++)
                {
                    ByteRange part = planned[index];
                    // Each segment gets its own random part-file name inside the item folder.
                    string tempPath = Path.Combine(folder, $"{Guid.NewGuid():N}.part");
                    await _repository.AddSegmentAsync(new DownloadSegmentEntity { Id = Guid.NewGuid(), DownloadItemId = options.ItemId, Index = index, StartByte = part.Start, EndByte = part.End, DownloadedBytes = 0, TempFilePath = tempPath, Status = StoredSegmentStatus.Pending.ToString() }, cancellationToken).ConfigureAwait(false);
                }
            }
            // The worker count passed here is the resolved connection count, not the size-capped
            // count used for planning above.
            await DownloadRangesAsync(
                options.ItemId,
                request,
                total.Value,
                ResolveEffectiveConnectionCount(options.Connections, _settings),
                limiter,
                options.RetryCount ?? _settings.RetryCount,
                etag,
                progress,
                cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            await DownloadSequentialAsync(
                options.ItemId,
                request,
                destination,
                folder,
                total,
                limiter,
                progress,
                cancellationToken)
                .ConfigureAwait(false);
        }

        await _repository.SetStateAsync(options.ItemId, StoredDownloadStatus.Assembling, null, cancellationToken).ConfigureAwait(false);
        
        // Fetch authoritative expected size if missing or zero (e.g. chunked transfer encoding or HEAD failure)
        long? expectedTotal = total;
        // A sequential download without a known length stores its received byte count through
        // UpdateMetadataAsync, which this reload picks up.
        if (expectedTotal is null or <= 0L)
        {
            DownloadItemEntity? refreshedItem = await _repository.FindByIdAsync(options.ItemId, cancellationToken).ConfigureAwait(false);
            if (refreshedItem is not null && refreshedItem.TotalBytes is > 0L)
            {
                expectedTotal = refreshedItem.TotalBytes;
            }
        }

        await AssembleAsync(options.ItemId, destination, folder, expectedTotal, cancellationToken).ConfigureAwait(false);
        // Cancellation is checked again after assembly, so a cancelled job is not marked Completed
        // even though the file has been moved into place.
        cancellationToken.ThrowIfCancellationRequested();
        await _repository.SetStateAsync(options.ItemId, StoredDownloadStatus.Completed, null, cancellationToken).ConfigureAwait(false);
        return options.ItemId;
    }

    /// <summary>
    /// Zero or negative limits are rejected; null means unlimited. A running download's limiter
    /// changes at once; otherwise the value is queued, with null stored as -1, and the next
    /// DownloadAsync for that item applies it. Repeated calls before start keep only the last
    /// value.
    /// </summary>
    public void UpdateSpeedLimit(Guid itemId, int? speedLimitKbps)
    {
        if (speedLimitKbps.HasValue && speedLimitKbps.Value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(speedLimitKbps));
        }

        lock (_limiterSync)
        {
            if (_downloadLimiters.TryGetValue(itemId, out TokenBucketLimiter? limiter))
            {
                limiter.SetLimit(speedLimitKbps);
                return;
            }

            _pendingSpeedLimits[itemId] = speedLimitKbps ?? -1;
        }
    }

    public void UpdateGlobalSpeedLimit(int? speedLimitKbps)
    {
        // All in-flight reads see the new rate on their next wait.
        _globalLimiter.SetLimit(speedLimitKbps);
    }

    /// <summary>
    /// Gate size is the larger of MaxConnectionsPerHost (clamped to 1..ceiling) and
    /// DefaultConnections. Example: per-host 4 and default 8 give 8. The semaphore is created once
    /// per host, so later setting changes don't resize an existing gate.
    /// </summary>
    private SemaphoreSlim GetHostSemaphore(Uri uri)
    {
        int maxPerHost = Math.Clamp(_settings.MaxConnectionsPerHost, 1, _settings.EffectiveMaxConnectionsCeiling);
        // Allow single file downloads to utilize available thread concurrency
        int effectiveHostCap = Math.Max(maxPerHost, _settings.DefaultConnections);
        return _hostSemaphores.GetOrAdd(uri.Host.ToLowerInvariant(), _ => new SemaphoreSlim(effectiveHostCap, effectiveHostCap));
    }

    /// <summary>
    /// Runs `connections` workers that repeatedly claim the largest pending segment and download it
    /// with retries. Throttling halves the number of active workers. A segment that still fails is
    /// split if possible or reset to pending. Any exception that escapes one worker faults
    /// Task.WhenAll and the whole call.
    /// </summary>
    private async Task DownloadRangesAsync(
        Guid itemId,
        DownloadRequest request,
        long total,
        int connections,
        TokenBucketLimiter localLimiter,
        int retryCount,
        string? etag,
        IProgress<DownloadProgress>? progress,
        CancellationToken ct)
    {
        await _repository.PrepareDynamicWorkAsync(itemId, connections, _settings.MinimumSegmentBytes, ct).ConfigureAwait(false);

        IReadOnlyList<Uri> mirrors = request.MirrorAddresses;
        // Mirrors must pass SecurityValidator.IsSafeHttpUri. The primary address comes first, and
        // Distinct drops duplicates.
        Uri[] candidateUris = mirrors is not null && mirrors.Count > 0
            ? [.. new[] { request.Address }.Concat(mirrors.Where(u => SecurityValidator.IsSafeHttpUri(u.AbsoluteUri, out _))).Distinct()]
            : [request.Address];

        int activeWorkerLimit = connections;

        await Task.WhenAll(Enumerable.Range(0, connections).Select(async workerIndex =>
        {
            // Seeding with the worker index spreads first attempts across candidates. With two
            // URIs, worker 0 first uses index 1 (the mirror) and worker 1 uses index 0 (the
            // primary).
            int attemptCounter = workerIndex;
            while (!ct.IsCancellationRequested)
            {
                // Workers at or above the current limit stop before claiming more work. Worker 0
                // is exempt, so at least one worker always remains.
                if (workerIndex >= Volatile.Read(ref activeWorkerLimit) && workerIndex > 0)
                {
                    return;
                }

                DownloadSegmentEntity? segment = await _repository.ClaimLargestPendingAsync(itemId, _settings.MinimumSegmentBytes, ct).ConfigureAwait(false);
                if (segment is null)
                {
                    // No claimable segment, yet some are still active: another worker may split or
                    // reset its segment back to pending, so the loop polls every 100 ms until none
                    // are pending or active.
                    var (pendingCount, activeCount) = await _repository.GetSegmentStateCountsAsync(itemId, ct).ConfigureAwait(false);
                    if (pendingCount == 0 && activeCount == 0)
                    {
                        return;
                    }
                    await Task.Delay(100, ct).ConfigureAwait(false);
                    continue;
                }

                try
                {
                    int attempt = 0;
                    while (true)
                    {
                        // Each attempt, including retries, advances to the next candidate URI in
                        // round-robin order.
                        Uri targetUri = candidateUris[Math.Abs(Interlocked.Increment(ref attemptCounter)) % candidateUris.Length];
                        SemaphoreSlim hostGate = GetHostSemaphore(targetUri);
                        // The finally below runs after a catch block's backoff delay, so this host
                        // slot stays held through that wait.
                        await hostGate.WaitAsync(ct).ConfigureAwait(false);
                        try
                        {
                            // Only the address changes per attempt; referer, user agent and
                            // headers are reused for every mirror.
                            await DownloadSegmentAsync(itemId, request with { Address = targetUri }, segment, total, etag, localLimiter, progress, ct).ConfigureAwait(false);
                            break;
                        }
                        catch (ServerThrottledException throttled) when (attempt < retryCount && !ct.IsCancellationRequested)
                        {
                            // Compare-and-swap halves the shared worker limit atomically across
                            // workers, for example 8 → 4 → 2 → 1, never below 1.
                            int currentLimit, newLimit;
                            do
                            {
                                currentLimit = Volatile.Read(ref activeWorkerLimit);
                                newLimit = Math.Max(1, currentLimit / 2);
                            }
                            while (Interlocked.CompareExchange(ref activeWorkerLimit, newLimit, currentLimit) != currentLimit);

                            // The server's Retry-After, already clamped to 50 ms..60 s, takes
                            // precedence over exponential backoff.
                            TimeSpan backoff = ComputeBackoffDelay(attempt + 1, _settings.RetryDelayMilliseconds, throttled.RetryAfterDelay, includeJitter: true);
                            await Task.Delay(backoff, ct).ConfigureAwait(false);
                        }
                        catch (Exception ex) when ((ex is HttpRequestException || ex is IOException) && attempt < retryCount && !ct.IsCancellationRequested)
                        {
                            TimeSpan backoff = ComputeBackoffDelay(attempt + 1, _settings.RetryDelayMilliseconds, null, includeJitter: true);
                            await Task.Delay(backoff, ct).ConfigureAwait(false);
                        }
                        finally
                        {
                            hostGate.Release();
                        }
                        attempt++;
                    }
                    // A segment counts as complete at its full inclusive length, EndByte −
                    // StartByte + 1.
                    await _repository.CheckpointAsync(segment.Id, segment.EndByte - segment.StartByte + 1, StoredSegmentStatus.Completed, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // CancellationToken.None keeps the reset from being cancelled too. An
                    // InvalidOperationException from the reset is ignored so the original
                    // cancellation propagates.
                    try { await _repository.ResetActiveSegmentAsync(segment.Id, CancellationToken.None).ConfigureAwait(false); }
                    catch (InvalidOperationException) { }
                    throw;
                }
                catch
                {
                    // When the failed segment can be split, the worker keeps going and claims
                    // again instead of failing the whole download.
                    if (await _repository.SplitFailedActiveSegmentAsync(segment.Id, _settings.MinimumSegmentBytes, CancellationToken.None).ConfigureAwait(false))
                    {
                        continue;
                    }

                    try { await _repository.ResetActiveSegmentAsync(segment.Id, CancellationToken.None).ConfigureAwait(false); }
                    catch (InvalidOperationException) { }
                    throw;
                }
            }
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// The resume offset is the smaller of the part file's length and the stored DownloadedBytes.
    /// Example: a 3 MB file with 2 MB stored is cut to 2 MB. A 1 MB file with 2 MB stored resumes
    /// at 1 MB and the stored count is lowered to 1 MB.
    /// </summary>
    private async Task DownloadSegmentAsync(
        Guid itemId,
        DownloadRequest request,
        DownloadSegmentEntity segment,
        long total,
        string? etag,
        TokenBucketLimiter localLimiter,
        IProgress<DownloadProgress>? progress,
        CancellationToken ct)
    {
        long length = segment.EndByte - segment.StartByte + 1;
        string partPath = segment.TempFilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(partPath)!);

        long actualPartSize = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
        long offset = Math.Min(actualPartSize, segment.DownloadedBytes);

        // Use FileOptions.WriteThrough | FileOptions.Asynchronous directly at open-time.
        // WriteThrough is the OS-level FILE_FLAG_WRITE_THROUGH
        // flag which bypasses the OS page cache on every write, giving true power-failure durability.
        await using FileStream target = new(partPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, BufferSize, FileOptions.WriteThrough | FileOptions.Asynchronous);

        // Resizing truncates extra bytes if the physical temp file on disk grew
        // beyond what was last checkpointed to SQLite (e.g. crash post-write, pre-checkpoint-save).
        if (target.Length != offset) target.SetLength(offset);

        // Publish the safe resume offset to the DB immediately after truncation.
        // This ensures the DB's DownloadedBytes is consistent with the actual file state,
        // protecting against cancellations that occur before the first data write.
        if (offset != segment.DownloadedBytes)
        {
            await _repository.CheckpointAsync(segment.Id, offset, StoredSegmentStatus.Active, ct).ConfigureAwait(false);
        }

        // Nothing is requested when the part is already complete; the caller then marks the
        // segment Completed.
        if (offset >= length)
        {
            // Already fully downloaded — just close cleanly
            return;
        }

        target.Position = offset;
        long currentPosition = segment.StartByte + offset;

        using HttpRequestMessage message = new(HttpMethod.Get, request.Address);
        // The range runs inclusively from the resume position to the segment's last byte.
        message.Headers.Range = new RangeHeaderValue(currentPosition, segment.EndByte);
        if (!string.IsNullOrWhiteSpace(etag))
        {
            // If-Range with the probe's ETag makes a changed resource come back as a full 200
            // body, which the status check below rejects.
            message.Headers.TryAddWithoutValidation("If-Range", etag);
        }
        ApplyHeaders(message, request);

        using HttpResponseMessage response = await _client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // 429 and 503 become ServerThrottledException, so the worker loop halves its concurrency
        // and honors Retry-After.
        if (response.StatusCode == HttpStatusCode.TooManyRequests || response.StatusCode == HttpStatusCode.ServiceUnavailable)
        {
            throw new ServerThrottledException(response.StatusCode, ParseRetryAfterDelay(response.Headers), $"Server throttled request with HTTP {(int)response.StatusCode} ({response.StatusCode}).");
        }

        // Both a 206 status and a Content-Range starting exactly at the requested byte are
        // required; otherwise bytes would land at the wrong file offset.
        if (response.StatusCode != HttpStatusCode.PartialContent ||
            response.Content.Headers.ContentRange?.From != currentPosition)
        {
            throw DownloadErrorExtensions.WithErrorCode(new HttpRequestException("Server did not honor the requested byte range or the resource changed."), DownloadErrorCode.ServerRangeNotHonored);
        }

        await using Stream source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        byte[] buffer = new byte[BufferSize];
        // stepStart marks the offset at the last checkpoint. lastReported holds the repository's
        // count from that checkpoint, which decides the final progress report.
        long stepStart = offset, lastReported = offset;
        long checkpointClock = Stopwatch.GetTimestamp();

        int read;
        while ((read = await source.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
        {
            // Apply global and individual speed throttling
            if (_globalLimiter is not null)
            {
                await _globalLimiter.WaitAsync(read, ct).ConfigureAwait(false);
            }
            // The global limiter runs first and then the per-item limiter, so a chunk is written
            // only after both allow it.
            await localLimiter.WaitAsync(read, ct).ConfigureAwait(false);
            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            offset += read;

            // Every ~1 MB or ~1 second, persist a checkpoint and emit a progress event.
            if (offset - stepStart >= 1024 * 1024 ||
                Stopwatch.GetElapsedTime(checkpointClock) >= TimeSpan.FromSeconds(1))
            {
                // WriteThrough already commits each write to disk; explicit flush for checkpoint consistency
                await target.FlushAsync(ct).ConfigureAwait(false);
                if (_settings.FlushCheckpointsToDisk)
                {
                    // Flush(true) asks the OS to commit its buffers to the device before the
                    // checkpoint records the new offset.
                    target.Flush(true);
                }
                // Progress reports the count returned by CheckpointAsync rather than the local
                // offset.
                long updatedDownloadedBytes = await _repository.CheckpointAsync(
                    segment.Id, offset, StoredSegmentStatus.Active, ct).ConfigureAwait(false);
                progress?.Report(new DownloadProgress(updatedDownloadedBytes, total, "Downloading"));
                stepStart = offset;
                lastReported = updatedDownloadedBytes;
                checkpointClock = Stopwatch.GetTimestamp();
            }
        }

        // Final flush + checkpoint committed before we exit the stream scope (and release the file).
        await target.FlushAsync(ct).ConfigureAwait(false);
        if (_settings.FlushCheckpointsToDisk)
        {
            target.Flush(true);
        }
        long finalDownloadedBytes = await _repository.CheckpointAsync(
            segment.Id, offset, StoredSegmentStatus.Active, ct).ConfigureAwait(false);
        if (finalDownloadedBytes != lastReported || offset > 0)
        {
            progress?.Report(new DownloadProgress(finalDownloadedBytes, total, "Downloading"));
        }

        // A body shorter than requested throws a retryable IOException. The bytes already received
        // stay checkpointed, so the next attempt continues from there.
        if (offset != length)
        {
            throw DownloadErrorExtensions.WithErrorCode(new IOException($"Range ended early: expected {length} bytes, received {offset}."), DownloadErrorCode.RangePrematureEnd);
        }
    }

    /// <summary>
    /// With no range support, every run restarts at byte zero and discards any earlier part file.
    /// The segment row is created before the request when the size is known, after the headers when
    /// Content-Length supplies it, or after the body when only the received count does.
    /// </summary>
    private async Task DownloadSequentialAsync(
        Guid itemId,
        DownloadRequest request,
        string destination,
        string tempFolder,
        long? total,
        TokenBucketLimiter limiter,
        IProgress<DownloadProgress>? progress,
        CancellationToken ct)
    {
        IReadOnlyList<DownloadSegmentEntity> segments = await _repository.GetSegmentsAsync(itemId, ct).ConfigureAwait(false);
        // A known size gets a single segment covering 0..total−1.
        if (segments.Count == 0 && total is > 0)
        {
            DownloadSegmentEntity segment = NewSegment(itemId, 0, total.Value - 1, tempFolder);
            await _repository.AddSegmentAsync(segment, ct).ConfigureAwait(false);
            segments = [segment];
        }
        DownloadSegmentEntity? segmentInfo = segments.FirstOrDefault();
        string partPath = segmentInfo?.TempFilePath ?? Path.Combine(tempFolder, "sequential.part");
        Directory.CreateDirectory(Path.GetDirectoryName(partPath)!);
        // Previous bytes can't be reused without ranges, so the part file is removed before the
        // fresh GET.
        if (File.Exists(partPath))
        {
            File.Delete(partPath);
        }

        using HttpRequestMessage message = new(HttpMethod.Get, request.Address);
        ApplyHeaders(message, request);
        using HttpResponseMessage response = await _client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // The probe's size is preferred; otherwise this response's Content-Length is used.
        long? finalTotal = total ?? response.Content.Headers.ContentLength;
        if (finalTotal is > 0 && segmentInfo is null)
        {
            await _repository.UpdateMetadataAsync(itemId, finalTotal, false, response.Headers.ETag?.ToString(), response.Content.Headers.LastModified, ct).ConfigureAwait(false);
            segmentInfo = NewSegment(itemId, 0, finalTotal.Value - 1, tempFolder);
            await _repository.AddSegmentAsync(segmentInfo, ct).ConfigureAwait(false);
            partPath = segmentInfo.TempFilePath;
        }

        await using Stream source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // FileMode.Create truncates; unlike the segment path, this stream is not opened with
        // WriteThrough.
        await using FileStream target = new(partPath, FileMode.Create, FileAccess.Write, FileShare.Read, BufferSize, true);
        byte[] buffer = new byte[BufferSize];
        long received = 0, checkpoint = Stopwatch.GetTimestamp();
        long lastCheckpointBytes = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            // Apply global and individual speed throttling
            if (_globalLimiter is not null)
            {
                await _globalLimiter.WaitAsync(read, ct).ConfigureAwait(false);
            }
            await limiter.WaitAsync(read, ct).ConfigureAwait(false);
            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            received += read;
            if (received - lastCheckpointBytes >= 1024 * 1024 || Stopwatch.GetElapsedTime(checkpoint) >= TimeSpan.FromSeconds(1))
            {
                await target.FlushAsync(ct).ConfigureAwait(false);
                if (_settings.FlushCheckpointsToDisk)
                {
                    target.Flush(true);
                }
                // Without a segment row (unknown size) nothing is checkpointed mid-stream, only
                // progress is reported.
                if (segmentInfo is not null) await _repository.CheckpointAsync(segmentInfo.Id, received, StoredSegmentStatus.Active, ct).ConfigureAwait(false);
                progress?.Report(new DownloadProgress(received, finalTotal, "Downloading"));
                checkpoint = Stopwatch.GetTimestamp();
                lastCheckpointBytes = received;
            }
        }
        await target.FlushAsync(ct).ConfigureAwait(false);
        if (_settings.FlushCheckpointsToDisk)
        {
            target.Flush(true);
        }
        // For an unknown size, the received count is stored as the total and a segment covering
        // exactly those bytes is added. With zero bytes no segment is added, assembly writes an
        // empty file, and VerifyFinalFileSize rejects it as empty.
        if (segmentInfo is null)
        {
            await _repository.UpdateMetadataAsync(itemId, received, false, response.Headers.ETag?.ToString(), response.Content.Headers.LastModified, ct).ConfigureAwait(false);
            if (received > 0)
            {
                segmentInfo = NewSegment(itemId, 0, received - 1, tempFolder);
                // NewSegment picks a new random file name, so the path is pointed back at the file
                // actually written.
                segmentInfo.TempFilePath = partPath;
                await _repository.AddSegmentAsync(segmentInfo, ct).ConfigureAwait(false);
            }
        }
        if (segmentInfo is not null) await _repository.CheckpointAsync(segmentInfo.Id, received, StoredSegmentStatus.Completed, ct).ConfigureAwait(false);
        progress?.Report(new DownloadProgress(received, finalTotal, "Downloading"));
    }

    /// <summary>
    /// Segments are checked in StartByte order. They must run contiguously from byte 0, and each
    /// must have DownloadedBytes and a file length equal to its range length. Example: 0–999 and
    /// 1000–2999 reach 3000 and match an expected 3000. A second segment starting at 1001 fails at
    /// byte 1000.
    /// </summary>
    private async Task AssembleAsync(Guid itemId, string destination, string tempFolder, long? expectedTotal, CancellationToken ct)
    {
        IReadOnlyList<DownloadSegmentEntity> segments = await _repository.GetSegmentsAsync(itemId, ct).ConfigureAwait(false);
        string assembling = destination + ".assembling";
        long expectedStart = 0;
        foreach (DownloadSegmentEntity segment in segments.OrderBy(x => x.StartByte))
        {
            long expectedLength = segment.EndByte - segment.StartByte + 1;
            if (segment.StartByte != expectedStart ||
                segment.DownloadedBytes != expectedLength ||
                !File.Exists(segment.TempFilePath) ||
                new FileInfo(segment.TempFilePath).Length != expectedLength)
            {
                throw DownloadErrorExtensions.WithErrorCode(new IOException($"Segment verification failed at byte {expectedStart}."), DownloadErrorCode.SegmentVerificationFailed);
            }
            expectedStart = segment.EndByte + 1;
        }
        // The coverage check against the expected size runs only when that size is known and
        // positive.
        if (expectedTotal is > 0 && expectedStart != expectedTotal.Value)
        {
            throw DownloadErrorExtensions.WithErrorCode(new IOException($"Segment coverage is {expectedStart} bytes, expected {expectedTotal.Value}."), DownloadErrorCode.SegmentCoverageMismatch);
        }
        // Parts are joined into a ".assembling" sibling and flushed to the device, so the
        // destination is replaced only by a complete, verified file.
        await using (FileStream output = new(assembling, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true))
        {
            foreach (DownloadSegmentEntity segment in segments.OrderBy(x => x.StartByte))
            {
                await using FileStream input = new(segment.TempFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
                await input.CopyToAsync(output, 1024 * 1024, ct).ConfigureAwait(false);
            }
            await output.FlushAsync(ct).ConfigureAwait(false);
            output.Flush(true);
        }

        try
        {
            VerifyFinalFileSize(assembling, expectedTotal, null, false);
        }
        catch
        {
            // Deleting the rejected temp file is best-effort; its errors are ignored so the
            // verification exception reaches the caller.
            try
            {
                if (File.Exists(assembling)) File.Delete(assembling);
            }
            catch { }
            throw;
        }

        // Overwrites any existing destination.
        File.Move(assembling, destination, true);
    }

    /// <summary>
    /// A GET for byte 0 only. For example, "206 bytes 0-0/5000" gives resumable with total 5000. A
    /// 200 gives Content-Length with resumable false. A 206 with an unknown instance length gives
    /// null total, which sends the job down the sequential path. Any non-success status throws.
    /// </summary>
    private async Task<(bool Resumable, long? Total, string? ETag, DateTimeOffset? LastModified)> ProbeAsync(DownloadRequest request, CancellationToken ct)
    {
        using HttpRequestMessage message = new(HttpMethod.Get, request.Address);
        message.Headers.Range = new RangeHeaderValue(0, 0);
        ApplyHeaders(message, request);
        using HttpResponseMessage response = await _client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        long? total = response.Content.Headers.ContentRange?.Length;
        if (!total.HasValue && response.StatusCode != HttpStatusCode.PartialContent) total = response.Content.Headers.ContentLength;
        bool resumable = response.StatusCode == HttpStatusCode.PartialContent && response.Content.Headers.ContentRange?.Length is > 0;
        return (resumable, total, response.Headers.ETag?.ToString(), response.Content.Headers.LastModified);
    }

    /// <summary>
    /// Every segment made here has Index 0, Pending status and a new random part-file name in the
    /// given folder.
    /// </summary>
    private static DownloadSegmentEntity NewSegment(Guid itemId, long start, long end, string folder) =>
        new()
        {
            Id = Guid.NewGuid(),
            DownloadItemId = itemId,
            Index = 0,
            StartByte = start,
            EndByte = end,
            DownloadedBytes = 0,
            TempFilePath = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".part"),
            Status = StoredSegmentStatus.Pending.ToString()
        };

    /// <summary>
    /// Deletes each segment's part file, checking cancellation between files. An IOException on one
    /// file is absorbed after a 20 ms pause and the loop moves on without retrying that file.
    /// </summary>
    private static async Task DeletePartFilesAsync(DownloadItemEntity item, CancellationToken ct)
    {
        foreach (DownloadSegmentEntity part in item.Segments)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                if (File.Exists(part.TempFilePath)) File.Delete(part.TempFilePath);
            }
            catch (IOException)
            {
                await Task.Delay(20, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Referer is parsed with new Uri, which throws UriFormatException for a relative or malformed
    /// value. The other headers are added without validation.
    /// </summary>
    private static void ApplyHeaders(HttpRequestMessage message, DownloadRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.Referer)) message.Headers.Referrer = new Uri(request.Referer);
        if (!string.IsNullOrWhiteSpace(request.UserAgent)) message.Headers.TryAddWithoutValidation("User-Agent", request.UserAgent);
        if (request.Headers is not null) foreach (KeyValuePair<string, string> header in request.Headers) message.Headers.TryAddWithoutValidation(header.Key, header.Value);
    }

    public void Dispose()
    {
        // Calling Dispose again does nothing. Disposing the client also disposes its handler,
        // including a custom handler passed to the constructor.
        if (_disposed) return;
        _client.Dispose();
        _dohResolver?.Dispose();
        foreach (SemaphoreSlim gate in _hostSemaphores.Values) gate.Dispose();
        _disposed = true;
    }
}
