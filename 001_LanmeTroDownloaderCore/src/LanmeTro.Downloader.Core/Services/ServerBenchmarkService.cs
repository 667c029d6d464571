/*
 * Probes HTTP mirrors by sending a ranged GET for the first 64 KB. It times the wait for response
 * headers as latency and the body read as throughput, and returns one MirrorBenchmarkResult per
 * URI. BenchmarkMirrorsAsync removes duplicate URIs, runs ProbeSingleAsync for all of them at once
 * over the one shared HttpClient, and sorts the results. The client is either injected or built
 * here with connect and overall timeouts.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// 🔬 Server benchmark — response test and speed measurement
/// 
/// Gauges accurately how ready direct-download servers are
/// by testing their reachability and how fast a 64KB data sample arrives (Partial Content).
/// </summary>
public sealed class ServerBenchmarkService : IDisposable
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor built the client itself; Dispose checks it so an injected
    /// client is left for its owner.
    /// </summary>
    private readonly bool _ownsClient;

    public ServerBenchmarkService(HttpClient? httpClient = null)
    {
        if (httpClient != null)
        {
            _httpClient = httpClient;
            _ownsClient = false;
        }
        else
        {
            var handler = new SocketsHttpHandler
            {
                AutomaticDecompression = DecompressionMethods.None,
                ConnectTimeout = TimeSpan.FromSeconds(8)
            };
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(12)
            };
            _ownsClient = true;
        }
    }

    /// <summary>
    /// Tests one mirror directly and measures its latency and estimated speed.
    /// </summary>
    public async Task<MirrorBenchmarkResult> ProbeSingleAsync(Uri uri, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(uri);

        // A rejected URI is reported as unreachable with latency double.MaxValue, which places it
        // last in BenchmarkMirrorsAsync's ordering.
        if (!SecurityValidator.IsEthicalAndAuthorizedUri(uri, out var errorMessage))
        {
            return new MirrorBenchmarkResult(uri, false, 0, double.MaxValue, 0, false, errorMessage);
        }

        var sw = Stopwatch.StartNew();
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, uri);
            // Fetch only the first 64 KB (65536 bytes) to test speed and responsiveness
            req.Headers.Range = new RangeHeaderValue(0, 65535);
            req.Headers.UserAgent.ParseAdd("LanmeTroDownloader/1.0.0 (+https://downloader.example)");

            // ResponseHeadersRead returns once headers arrive, so the elapsed time read next is
            // time-to-headers, floored at 0.1 ms.
            using var resp = await _httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            var latencyMs = Math.Max(0.1, sw.Elapsed.TotalMilliseconds);

            var statusCode = (int)resp.StatusCode;
            if (!resp.IsSuccessStatusCode)
            {
                return new MirrorBenchmarkResult(uri, false, statusCode, latencyMs, 0, false, $"HTTP {statusCode}");
            }

            // A 206 reply shows the range was honoured; a 200 reply still counts if it advertises
            // Accept-Ranges: bytes.
            var supportsRanges = resp.StatusCode == System.Net.HttpStatusCode.PartialContent ||
                                 resp.Headers.AcceptRanges.Contains("bytes", StringComparer.OrdinalIgnoreCase);

            var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            try
            {
                var buffer = new byte[16384];
                var totalRead = 0;
                var transferSw = Stopwatch.StartNew();

                // Each read is capped by the bytes still wanted, so at most 65536 are consumed
                // even if the server ignores Range and sends the whole file; an early end of
                // stream stops the loop.
                while (totalRead < 65536)
                {
                    var read = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, 65536 - totalRead)), ct).ConfigureAwait(false);
                    if (read <= 0) break;
                    totalRead += read;
                }

                transferSw.Stop();
                // The 5 ms floor avoids division by zero. Example: 65536 bytes in 0.5 s gives 64 /
                // 0.5 = 128 KB/s.
                var transferSec = Math.Max(0.005, transferSw.Elapsed.TotalSeconds);
                var estimatedKbps = Math.Round((totalRead / 1024.0) / transferSec, 1);

                return new MirrorBenchmarkResult(uri, true, statusCode, Math.Round(latencyMs, 1), estimatedKbps, supportsRanges, null);
            }
            finally
            {
                if (stream != null)
                {
                    await stream.DisposeAsync();
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new MirrorBenchmarkResult(uri, false, 0, double.MaxValue, 0, false, ex.Message);
        }
    }

    /// <summary>
    /// Tests a list of mirrors in parallel and orders them by readiness, then speed.
    /// </summary>
    public async Task<IReadOnlyList<MirrorBenchmarkResult>> BenchmarkMirrorsAsync(IEnumerable<Uri> mirrors, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(mirrors);
        // Distinct compares with Uri equality, so a repeated mirror is probed once.
        var uniqueUris = mirrors.Distinct().ToArray();
        if (uniqueUris.Length == 0) return Array.Empty<MirrorBenchmarkResult>();

        var tasks = uniqueUris.Select(u => ProbeSingleAsync(u, ct));
        // Probes start together with no concurrency limit; each catches its own errors, so one
        // failing mirror does not fault the batch.
        var results = await Task.WhenAll(tasks).ConfigureAwait(false);

        // Descending on the bool puts reachable mirrors first, then lower latency, then higher
        // speed.
        return results
            .OrderByDescending(r => r.IsReachable)
            .ThenBy(r => r.LatencyMs)
            .ThenByDescending(r => r.EstimatedSpeedKbps)
            .ToArray();
    }

    public void Dispose()
    {
        if (_ownsClient)
        {
            _httpClient.Dispose();
        }
    }
}
