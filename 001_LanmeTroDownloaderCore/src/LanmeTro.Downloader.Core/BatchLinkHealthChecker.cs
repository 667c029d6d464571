using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace LanmeTro.Downloader.Core;

public sealed record BatchLinkHealthItem(
    Uri Url,
    bool IsHealthy,
    int StatusCode,
    string StatusDescription,
    long? ContentLengthBytes,
    string? SuggestedFileName);

public sealed record BatchLinkHealthReport(
    int TotalChecked,
    int HealthyCount,
    int BrokenCount,
    long TotalKnownBytes,
    IReadOnlyList<BatchLinkHealthItem> Items)
{
    public int AuthRequiredCount => Items.Count(x => x.StatusCode == 401 || x.StatusCode == 407);
    public int RedirectCount => Items.Count(x => x.StatusCode >= 300 && x.StatusCode < 400);
}

/// <summary>Async batch preflight: HEAD each URI in parallel (bounded concurrency).</summary>
public sealed class BatchLinkHealthChecker : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly bool _disposeClient;

    public static async Task<BatchLinkHealthReport> CheckBatchLinksAsync(IEnumerable<Uri> urls, CancellationToken cancellationToken = default)
    {
        using var checker = new BatchLinkHealthChecker();
        return await checker.CheckLinksAsync(urls, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    public BatchLinkHealthChecker(HttpClient? httpClient = null)
    {
        if (httpClient is not null)
        {
            _httpClient = httpClient;
            _disposeClient = false;
        }
        else
        {
            _httpClient = DnsOverHttpsResolver.CreateHttp3WithFallbackClient(timeout: TimeSpan.FromSeconds(12));
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("LanmeTroDownloader/1.0 (+https://downloader.example)");
            _disposeClient = true;
        }
    }

    public async Task<BatchLinkHealthReport> CheckLinksAsync(IEnumerable<Uri> urls, int maxConcurrency = 4, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(urls);

        var list = urls.ToList();
        if (list.Count == 0)
        {
            return new BatchLinkHealthReport(0, 0, 0, 0, Array.Empty<BatchLinkHealthItem>());
        }

        using var gate = new SemaphoreSlim(Math.Clamp(maxConcurrency, 1, 16));
        var tasks = list.Select(async uri =>
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await ProbeSingleLinkAsync(uri, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        });

        var results = await Task.WhenAll(tasks).ConfigureAwait(false);

        var healthy = results.Count(x => x.IsHealthy);
        var broken = results.Length - healthy;
        var knownBytes = results
            .Where(x => x.IsHealthy && x.ContentLengthBytes.HasValue && x.ContentLengthBytes.Value > 0)
            .Sum(x => x.ContentLengthBytes!.Value);

        return new BatchLinkHealthReport(results.Length, healthy, broken, knownBytes, results);
    }

    private async Task<BatchLinkHealthItem> ProbeSingleLinkAsync(Uri uri, CancellationToken ct)
    {
        if (!SecurityValidator.IsEthicalAndAuthorizedUri(uri, out var policyError))
        {
            return new BatchLinkHealthItem(uri, false, 403, policyError ?? "Blocked by policy", null, null);
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Head, uri);
            using var resp = await _httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            var length = resp.Content.Headers.ContentLength;
            var suggested = ContentDispositionFileNameParser.ExtractFileName(resp.Content.Headers, uri, "download.bin");
            return new BatchLinkHealthItem(
                uri,
                resp.IsSuccessStatusCode,
                (int)resp.StatusCode,
                resp.ReasonPhrase ?? resp.StatusCode.ToString(),
                length,
                suggested);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new BatchLinkHealthItem(uri, false, 0, ex.Message, null, null);
        }
    }

    public void Dispose()
    {
        if (_disposeClient)
        {
            _httpClient.Dispose();
        }
    }
}
