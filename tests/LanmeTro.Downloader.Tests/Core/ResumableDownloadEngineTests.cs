/*
 * Runs the resumable download engine end to end against ByteServer, a raw HTTP/1.1 server on
 * loopback whose switches imitate missing Range support, 503 throttling, short bodies and ranges
 * that hang. Each test stores a queued item in a fresh SQLite database with NewDownloadAsync, runs
 * DownloadAsync, and then checks the stored status, the segments and the bytes on disk through
 * AssertCompletedAsync. CancelWhileRangesStallAsync stops a download partway through, so that a
 * second run can show finished segments are kept, including after crash recovery. The pure helpers
 * for Retry-After parsing, backoff and the final size check are called directly with fixed inputs.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.Data;

namespace LanmeTro.Downloader.Tests.Core;

public sealed class ResumableDownloadEngineTests : IAsyncLifetime
{
    /// <summary>
    /// A unique folder per test instance holds the database, the temporary segment files and the
    /// outputs; DisposeAsync deletes it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "lanmetro-engine-" + Guid.NewGuid().ToString("N"));
    private readonly ByteServer _server = new();
    private DownloadRepository _repository = null!;
    private DownloaderSettings _settings = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_root);
        string db = Path.Combine(_root, "downloads.db");
        await DownloaderDbContextFactory.InitializeAsync(db);
        _repository = new DownloadRepository(DownloaderDbContextFactory.CreateOptions(db));
        _settings = new DownloaderSettings { TemporaryDirectory = Path.Combine(_root, "temp") };
    }

    public Task DisposeAsync()
    {
        _server.Dispose();
        // Pooled SQLite connections keep downloads.db open, and on Windows an open file blocks the
        // folder delete that follows.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A fixed seed makes the content repeatable, and different seeds give different files, so a
    /// mix-up between downloads would show up.
    /// </summary>
    private static byte[] Bytes(int length, int seed)
    {
        byte[] data = new byte[length];
        new Random(seed).NextBytes(data);
        return data;
    }

    /// <summary>Stores the item as the App's CreateQuickDownloadAsync does and builds the request and options as its ProcessAsync does.</summary>
    private async Task<(DownloadRequest, DurableDownloadOptions)> NewDownloadAsync(string path, int connections, DownloadProtocol protocol = DownloadProtocol.Http)
    {
        Guid id = Guid.NewGuid();
        string savePath = Path.Combine(_root, "out", id.ToString("N") + ".bin");
        Directory.CreateDirectory(Path.GetDirectoryName(savePath)!);
        // The item has to exist before DownloadAsync runs, because the engine checkpoints status
        // and segments under options.ItemId.
        await _repository.AddAsync(new DownloadItemEntity
        {
            Id = id,
            Url = _server.Url(path).AbsoluteUri,
            SavePath = savePath,
            TempFolder = Path.Combine(_settings.TemporaryDirectory, $"{id:N}"),
            MaxConnections = connections,
            Status = StoredDownloadStatus.Queued.ToString()
        });
        return (new DownloadRequest(_server.Url(path), savePath, connections),
            new DurableDownloadOptions { ItemId = id, Connections = connections, DuplicateMode = DuplicateFileMode.AutoRename, Protocol = protocol });
    }

    /// <summary>Starts a 4 MiB download whose second-half ranges hang, and cancels it once <paramref name="stalledRanges"/> of them hang.</summary>
    private async Task<(byte[], DownloadRequest, DurableDownloadOptions)> CancelWhileRangesStallAsync(ResumableDownloadEngine engine, int seed, int stalledRanges)
    {
        // Only ranges that start in the second half stall, so segments in the first half can
        // finish and be stored as Completed before the cancel.
        byte[] data = _server.Files["/file.bin"] = Bytes(4 * 1024 * 1024, seed);
        _server.StallFrom = 2 * 1024 * 1024; // ranges in the second half hang after a few bytes
        (DownloadRequest request, DurableDownloadOptions options) = await NewDownloadAsync("/file.bin", 2);
        using CancellationTokenSource cts = new();
        Task first = engine.DownloadAsync(request, options, null, cts.Token);
        // Polls every 20 ms for at most 20 s; if fewer ranges stall in that time, the cancel still
        // happens once the limit is reached.
        for (Stopwatch wait = Stopwatch.StartNew(); _server.Stalled < stalledRanges && wait.Elapsed < TimeSpan.FromSeconds(20);) await Task.Delay(20);
        cts.Cancel();
        // Cancellation has to surface as an OperationCanceledException or a subclass of it, not as
        // a normal completion.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first);
        return (data, request, options);
    }

    private async Task<DownloadItemEntity> AssertCompletedAsync(DurableDownloadOptions options, byte[] expected)
    {
        DownloadItemEntity item = (await _repository.FindByIdAsync(options.ItemId))!;
        Assert.Equal(nameof(StoredDownloadStatus.Completed), item.Status);
        Assert.Equal(expected, await File.ReadAllBytesAsync(item.SavePath));
        return item;
    }

    [Fact]
    public async Task Download_over_several_ranged_connections_is_byte_identical()
    {
        byte[] data = _server.Files["/file.bin"] = Bytes(3 * 1024 * 1024 + 123, 1);
        (DownloadRequest request, DurableDownloadOptions options) = await NewDownloadAsync("/file.bin", 4);
        using ResumableDownloadEngine engine = new(_repository, _settings);

        await engine.DownloadAsync(request, options);

        Assert.Equal(data.Length, (await AssertCompletedAsync(options, data)).TotalBytes);
        // With 4 connections the file has to be split into at least 4 stored segments.
        Assert.True((await _repository.GetSegmentsAsync(options.ItemId)).Count >= 4);
        Assert.True(_server.RangeRequests >= 5); // probe + one per segment
    }

    [Fact]
    public async Task Cancelled_download_resumes_from_its_segments()
    {
        using ResumableDownloadEngine engine = new(_repository, _settings);
        (byte[] data, DownloadRequest request, DurableDownloadOptions options) = await CancelWhileRangesStallAsync(engine, 2, 2);
        // A cancelled run must not leave a partial file at the destination.
        Assert.False(File.Exists(request.Destination));
        Assert.Contains(await _repository.GetSegmentsAsync(options.ItemId), s => s.Status == nameof(StoredSegmentStatus.Completed));

        // With stalls turned off, the resumed ranges can finish.
        _server.StallFrom = long.MaxValue;
        long servedBefore = _server.BytesServed;
        await engine.DownloadAsync(request, options);

        await AssertCompletedAsync(options, data);
        // For 4 MiB of data the bound is 3 MiB; fetching the stored first-half segments again
        // would push the transfer past it.
        Assert.True(_server.BytesServed - servedBefore < data.Length - 1024 * 1024, "the finished segments were fetched again");
    }

    [Fact]
    public async Task Server_without_ranges_goes_down_the_sequential_path()
    {
        byte[] data = _server.Files["/file.bin"] = Bytes(700_000, 3);
        // With Ranges off, the server ignores Range headers and always replies 200 with the whole
        // body.
        _server.Ranges = false;
        (DownloadRequest request, DurableDownloadOptions options) = await NewDownloadAsync("/file.bin", 4);
        using ResumableDownloadEngine engine = new(_repository, _settings);

        await engine.DownloadAsync(request, options);

        await AssertCompletedAsync(options, data);
        // The sequential path stores a single segment and records that the download cannot be
        // resumed.
        Assert.Single(await _repository.GetSegmentsAsync(options.ItemId));
        Assert.False((await _repository.FindByIdAsync(options.ItemId))!.ResumeCapability);
    }

    [Fact]
    public async Task Throttled_range_request_is_retried_after_the_servers_Retry_After()
    {
        byte[] data = _server.Files["/file.bin"] = Bytes(1024 * 1024, 4);
        // The first ranged request that does not start at byte 0 gets a 503 with Retry-After: 1;
        // the probe from byte 0 is never throttled.
        _server.Throttle503 = 1;
        (DownloadRequest request, DurableDownloadOptions options) = await NewDownloadAsync("/file.bin", 2);
        using ResumableDownloadEngine engine = new(_repository, _settings);

        Stopwatch clock = Stopwatch.StartNew();
        await engine.DownloadAsync(request, options);

        Assert.Equal(0, _server.Throttle503);
        // The elapsed time shows the engine waited roughly the one second the header asked for
        // before retrying.
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(0.9), $"retried after {clock.Elapsed}");
        await AssertCompletedAsync(options, data);
    }

    [Theory]
    [InlineData("delta:2", 2000.0)]
    [InlineData("delta:600", 60000.0)] // clamped to a minute
    [InlineData("date:+30", 30000.0)]
    [InlineData("date:-30", null)]      // a date already past is no instruction
    [InlineData("none", null)]
    public void Retry_after_header_is_read_and_clamped(string header, double? expectedMs)
    {
        // A fixed instant gives the date-based headers a known distance from now.
        DateTimeOffset now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
        using HttpResponseMessage response = new();
        string[] parts = header.Split(':');
        if (parts[0] == "delta") response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(int.Parse(parts[1])));
        if (parts[0] == "date") response.Headers.RetryAfter = new RetryConditionHeaderValue(now.AddSeconds(int.Parse(parts[1])));

        // Worked cases: 2 s gives 2000 ms, 600 s is cut to 60000 ms, a date 30 s ahead gives 30000
        // ms, and a past date or a missing header gives null.
        Assert.Equal(expectedMs, ResumableDownloadEngine.ParseRetryAfterDelay(response.Headers, now)?.TotalMilliseconds);
    }

    [Theory]
    [InlineData(3, null, 4000.0)]    // doubles per attempt
    [InlineData(10, null, 15000.0)]  // capped
    [InlineData(3, 2500.0, 2500.0)]  // the server's Retry-After wins
    public void Backoff_doubles_per_attempt_unless_the_server_says(int attempt, double? retryAfterMs, double expectedMs)
    {
        TimeSpan? retryAfter = retryAfterMs is { } ms ? TimeSpan.FromMilliseconds(ms) : null;
        // Jitter is off so the result is exact: from a 1000 ms base, attempt 3 gives 4000 ms
        // (doubled twice), attempt 10 stops at the 15000 ms cap, and a 2500 ms Retry-After
        // replaces the computed value.
        Assert.Equal(expectedMs, ResumableDownloadEngine.ComputeBackoffDelay(attempt, 1000, retryAfter, includeJitter: false).TotalMilliseconds);
    }

    [Fact]
    public async Task Body_shorter_than_the_announced_Content_Length_is_refused()
    {
        _server.Files["/file.bin"] = Bytes(600_000, 5);
        _server.Ranges = false;
        // The first request sees all 600000 bytes and every later request sees 1000 fewer, so the
        // download body falls short of the length learned first.
        _server.ShortenAfterFirst = 1000;
        (DownloadRequest request, DurableDownloadOptions options) = await NewDownloadAsync("/file.bin", 2);
        using ResumableDownloadEngine engine = new(_repository, _settings);

        // The shortfall has to surface as an IOException, with no file at the destination and no
        // Completed status stored.
        await Assert.ThrowsAsync<IOException>(() => engine.DownloadAsync(request, options));
        Assert.False(File.Exists(request.Destination));
        Assert.NotEqual(nameof(StoredDownloadStatus.Completed), (await _repository.FindByIdAsync(options.ItemId))!.Status);
    }

    [Theory]
    [InlineData(100, 101L, null, true)]
    [InlineData(100, 100L, null, false)]
    [InlineData(100, 50L, "gzip", false)] // decompressed file is larger than the wire size
    [InlineData(40, 50L, "gzip", true)]
    [InlineData(0, null, null, true)]     // no length known: only an empty file is refused
    public void Final_size_is_checked_against_Content_Length(int actual, long? contentLength, string? encoding, bool refused)
    {
        string path = Path.Combine(_root, "final.bin");
        File.WriteAllBytes(path, new byte[actual]);
        // Worked cases: 101 bytes against 100 is refused and 100 against 100 passes; with gzip,
        // 100 bytes from 50 on the wire pass but 40 are refused; with no known length only an
        // empty file fails.
        Exception? error = Record.Exception(() => ResumableDownloadEngine.VerifyFinalFileSize(path, contentLength, encoding));
        Assert.Equal(refused, error is InvalidDataException);
    }

    [Theory]
    [InlineData(null, "hi")]
    [InlineData("worst", "lo")]
    [InlineData("480p", "lo")]
    public async Task Hls_playlist_segments_become_one_file(string? quality, string variant)
    {
        // The master playlist offers lo (300000 bandwidth, 640x360) and hi (2000000, 1280x720)
        // plus an English subtitle rendition; the inline cases expect no selection to pick hi, and
        // worst or 480p to pick lo.
        _server.Files["/master.m3u8"] = Encoding.UTF8.GetBytes(
            "#EXTM3U\n#EXT-X-MEDIA:TYPE=SUBTITLES,GROUP-ID=\"s\",LANGUAGE=\"en\",URI=\"subs/en.m3u8\"\n" +
            "#EXT-X-STREAM-INF:BANDWIDTH=300000,RESOLUTION=640x360,CODECS=\"avc1.4d401e,mp4a.40.2\"\nlo/index.m3u8\n" +
            "#EXT-X-STREAM-INF:BANDWIDTH=2000000,RESOLUTION=1280x720\nhi/index.m3u8\n");
        _server.Files["/subs/en.m3u8"] = Encoding.UTF8.GetBytes("#EXTM3U\n#EXTINF:4,\nc0.vtt\n#EXTINF:4,\nc1.vtt\n#EXT-X-ENDLIST\n");
        _server.Files["/subs/c0.vtt"] = Encoding.UTF8.GetBytes("WEBVTT\n\n00:00.000 --> 00:01.000\nOne\n");
        _server.Files["/subs/c1.vtt"] = Encoding.UTF8.GetBytes("WEBVTT\n\n00:04.000 --> 00:05.000\nTwo\n");
        List<byte> expected = [];
        foreach (string name in new[] { "lo", "hi" })
        {
            StringBuilder media = new("#EXTM3U\n#EXT-X-TARGETDURATION:4\n");
            for (int i = 0; i < 3; i++)
            {
                // Sizes of 40000 to 40002 and seeds mixed from the name and index make each of the
                // six segments distinct, so a wrong variant or order changes the bytes; expected
                // keeps only the chosen variant's segments, in order.
                byte[] segment = _server.Files[$"/{name}/seg{i}.ts"] = Bytes(40_000 + i, name.Length * 10 + i + name[0]);
                media.Append("#EXTINF:4.0,\n").Append($"seg{i}.ts\n");
                if (name == variant) expected.AddRange(segment);
            }
            _server.Files[$"/{name}/index.m3u8"] = Encoding.UTF8.GetBytes(media.Append("#EXT-X-ENDLIST\n").ToString());
        }
        (DownloadRequest request, DurableDownloadOptions options) = await NewDownloadAsync("/master.m3u8", 3, DownloadProtocol.Hls);
        using ResumableDownloadEngine engine = new(_repository, _settings);

        // The with expression copies the stored options and only adds the quality and subtitle
        // choices.
        await engine.DownloadAsync(request, options with { HlsQualitySelection = quality, HlsSubtitleLanguage = "en" });

        Assert.Equal(expected.Count, (await AssertCompletedAsync(options, [.. expected])).TotalBytes);
        Assert.Equal(expected.Count, (await _repository.FindByIdAsync(options.ItemId))!.DownloadedBytes);
        // The two subtitle chunks are merged into one .en.vtt next to the output, with the second
        // WEBVTT header dropped and each cue followed by a blank line.
        Assert.Equal("WEBVTT\n\n00:00.000 --> 00:01.000\nOne\n\n00:04.000 --> 00:05.000\nTwo\n\n",
            await File.ReadAllTextAsync(Path.ChangeExtension(request.Destination, ".en.vtt")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Speed_limit_setters_reach_the_limiter(bool global)
    {
        _server.Files["/file.bin"] = Bytes(512 * 1024, 6);
        _server.Ranges = false;
        (DownloadRequest request, DurableDownloadOptions options) = await NewDownloadAsync("/file.bin", 1);
        using ResumableDownloadEngine engine = new(_repository, _settings);
        // A limit of zero is rejected before anything is downloaded.
        Assert.Throws<ArgumentOutOfRangeException>(() => engine.UpdateSpeedLimit(options.ItemId, 0));
        if (global) engine.UpdateGlobalSpeedLimit(256);
        else engine.UpdateSpeedLimit(options.ItemId, 256); // set before the start: held and applied when the download begins

        Stopwatch clock = Stopwatch.StartNew();
        await engine.DownloadAsync(request, options);

        // The rate implies about 2 s, but the check only asks for 0.9 s, so it proves the limit
        // was applied without depending on its precision.
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(0.9), $"512 KiB at 256 KiB/s took {clock.Elapsed}");
    }

    [Fact]
    public async Task Segments_left_Active_by_a_killed_process_resume_after_recovery()
    {
        using ResumableDownloadEngine engine = new(_repository, _settings);
        (byte[] data, DownloadRequest request, DurableDownloadOptions options) = await CancelWhileRangesStallAsync(engine, 7, 1);
        // Completed segments stay as they are; every other segment is forced to Active with its
        // current byte count.
        foreach (DownloadSegmentEntity s in await _repository.GetSegmentsAsync(options.ItemId)) // as a killed process leaves them
            if (s.Status != nameof(StoredSegmentStatus.Completed)) await _repository.CheckpointAsync(s.Id, s.DownloadedBytes, StoredSegmentStatus.Active);
        _server.StallFrom = long.MaxValue;

        // Recovery has to turn the Active segments back into resumable ones; WaitAsync makes a
        // hang fail the test after 60 s instead of blocking it.
        await _repository.RecoverInterruptedAsync();
        await engine.DownloadAsync(request, options).WaitAsync(TimeSpan.FromSeconds(60));

        await AssertCompletedAsync(options, data);
    }

    /// <summary>HTTP/1.1 server on 127.0.0.1 serving test bytes, with switchable Range support, throttling, short bodies and hanging ranges.</summary>
    private sealed class ByteServer : IDisposable
    {
        /// <summary>
        /// Port 0 asks the OS for a free port, and Url reads the chosen port back from
        /// LocalEndpoint.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly CancellationTokenSource _stop = new();
        public readonly Dictionary<string, byte[]> Files = [];
        public volatile bool Ranges = true;
        /// <summary>
        /// Request handlers run on their own tasks, so these counters are changed with Interlocked.
        /// </summary>
        public int Throttle503, ShortenAfterFirst, Stalled, RangeRequests;
        private int _requests;
        public long StallFrom = long.MaxValue, BytesServed;

        public ByteServer()
        {
            _listener.Start();
            _ = Task.Run(AcceptAsync);
        }

        public Uri Url(string path) => new($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}{path}");

        private async Task AcceptAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
                catch { return; }
                // Each connection is served on its own task; exceptions, such as a client closing
                // early, are swallowed so the accept loop keeps going.
                _ = Task.Run(async () => { using (client) { try { await ServeAsync(client.GetStream()); } catch { } } });
            }
        }

        private async Task ServeAsync(NetworkStream stream)
        {
            using StreamReader reader = new(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
            // Only the request-line path and the Range header are read; each response says
            // Connection: close, so every connection carries one request.
            string path = (await reader.ReadLineAsync())!.Split(' ')[1];
            string? range = null;
            for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync());)
            {
                if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) range = line[6..].Trim();
            }
            // _requests counts requests to every path, so only the server's very first request
            // gets the unshortened body.
            bool firstRequest = Interlocked.Increment(ref _requests) == 1;
            if (!Files.TryGetValue(path, out byte[]? data))
            {
                await WriteAsync(stream, "404 Not Found", "", []);
                return;
            }
            if (!firstRequest) data = data[..(data.Length - ShortenAfterFirst)];
            if (!Ranges || range is null)
            {
                await WriteAsync(stream, "200 OK", "", data);
                return;
            }
            Interlocked.Increment(ref RangeRequests);
            string[] bounds = range["bytes=".Length..].Split('-');
            // Expects the form bytes=start-end and clamps end to the last byte; any other form
            // throws and the connection is just closed.
            long start = long.Parse(bounds[0]), end = Math.Min(long.Parse(bounds[1]), data.Length - 1);
            // The decrement check lets exactly Throttle503 requests receive a 503, even when range
            // requests arrive at the same time.
            if (start > 0 && Throttle503 > 0 && Interlocked.Decrement(ref Throttle503) >= 0)
            {
                await WriteAsync(stream, "503 Service Unavailable", "Retry-After: 1\r\n", []);
                return;
            }
            // A range that starts at or after StallFrom is sent in stall mode.
            await WriteAsync(stream, "206 Partial Content", $"Content-Range: bytes {start}-{end}/{data.Length}\r\n", data[(int)start..(int)(end + 1)], start >= StallFrom);
        }

        private async Task WriteAsync(NetworkStream stream, string status, string headers, byte[] body, bool stall = false)
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n{headers}\r\n"));
            // A stalled reply sends at most 16 KiB while Content-Length announces the whole range,
            // so the client waits for the rest.
            int sent = stall ? Math.Min(16 * 1024, body.Length) : body.Length;
            await stream.WriteAsync(body.AsMemory(0, sent));
            Interlocked.Add(ref BytesServed, sent);
            if (!stall) return;
            Interlocked.Increment(ref Stalled);
            await Task.Delay(Timeout.Infinite, _stop.Token); // hangs until the test ends
        }

        public void Dispose()
        {
            _stop.Cancel();
            _listener.Stop();
        }
    }

    [Fact]
    public async Task Dns_over_https_resolves_the_host_of_a_download()
    {
        // Binding and then stopping the listener leaves a port that nothing listens on, so any
        // query to this DNS-over-HTTPS endpoint fails.
        TcpListener closed = new(IPAddress.Loopback, 0);
        closed.Start();
        string endpoint = $"https://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}/dns-query";
        closed.Stop();
        byte[] data = _server.Files["/file.bin"] = Bytes(1000, 7);
        foreach (bool doh in new[] { true, false })
        {
            (DownloadRequest request, DurableDownloadOptions options) = await NewDownloadAsync("/file.bin", 1);
            // Unlike the literal IP, localhost needs name resolution; with DNS over HTTPS on, the
            // lookup must go to the dead endpoint and fail with HttpRequestException, while with
            // it off the download reaches the loopback server.
            request = request with { Address = new UriBuilder(request.Address) { Host = "localhost" }.Uri };
            using ResumableDownloadEngine engine = new(_repository, _settings with { EnableDnsOverHttps = doh, DnsOverHttpsProvider = "Custom", CustomDnsOverHttpsEndpoint = endpoint });

            Exception? error = await Record.ExceptionAsync(() => engine.DownloadAsync(request, options));

            Assert.Equal(doh, error is HttpRequestException);
            if (!doh) await AssertCompletedAsync(options, data);
        }
    }
}
