/*
 * Probes a download URL for its file name, size, range support, media type and validators.
 * InspectAsync sends a HEAD and then a one-byte ranged GET through one shared client, and merges
 * both replies. InspectHeadAsync tries HEAD alone and falls back to InspectAsync when that reply
 * has no ETag, no Last-Modified and no positive length. The name starts from the URL path and each
 * reply can refine it from Content-Disposition.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.App.Helpers;

namespace LanmeTro.Downloader.App.Services;
/// <summary>
/// Succeeded is false only when both InspectAsync requests threw. A non-success status still counts
/// as success and keeps the default values.
/// </summary>
public sealed record FileProbeResult(
    string FileName, long? Size, bool SupportsRanges, string ContentType, string? ETag = null, DateTimeOffset? LastModified = null, bool Succeeded = true);
public sealed class DownloadInfoProbe : IDisposable
{
    /// <summary>
    /// Every probe shares this client, and Dispose releases it. Its 15-second timeout surfaces as
    /// TaskCanceledException while the caller's token is still uncancelled, and the probes count
    /// that as a request failure.
    /// </summary>
    private readonly HttpClient _client = new(new SocketsHttpHandler { AllowAutoRedirect = true, AutomaticDecompression = DecompressionMethods.None }) { Timeout = TimeSpan.FromSeconds(15) };
    public async Task<FileProbeResult> InspectAsync(Uri address, IReadOnlyDictionary<string, string>? headers, CancellationToken cancellationToken = default)
    {
        // The name is unescaped before sanitising, so a path ending in a%20b.zip starts as "a
        // b.zip". download.bin and 200 are passed to the sanitiser as its fallback and length
        // limit.
        var fileName = SafeFileName(Uri.UnescapeDataString(Path.GetFileName(address.LocalPath)));
        long? size = null;
        var ranges = false;
        var contentType = "application/octet-stream";
        string? etag = null;
        DateTimeOffset? lastModified = null;
        var failures = 0;
        try { using var head = NewMessage(HttpMethod.Head, address, headers); using var response = await _client.SendAsync(head, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false); if (response.IsSuccessStatusCode) { size = response.Content.Headers.ContentLength; ranges = response.Headers.AcceptRanges.Any(x => x.Equals("bytes", StringComparison.OrdinalIgnoreCase)); contentType = response.Content.Headers.ContentType?.MediaType ?? contentType; fileName = GetFileName(response, address, fileName); etag = response.Headers.ETag?.ToString(); lastModified = response.Content.Headers.LastModified; } }
        catch (HttpRequestException) { failures++; }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { failures++; }
        // Asking for bytes 0-0 tests range support directly. A 206 with Content-Range 0-0/5000
        // gives size 5000 and sets ranges even if HEAD sent no Accept-Ranges. A server that
        // ignores the range replies 200 without Content-Range, so HEAD's size is kept. ETag and
        // Last-Modified from HEAD win over this reply's.
        try { using var range = NewMessage(HttpMethod.Get, address, headers); range.Headers.Range = new RangeHeaderValue(0, 0); using var response = await _client.SendAsync(range, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false); if (response.IsSuccessStatusCode) { size = response.Content.Headers.ContentRange?.Length ?? size ?? response.Content.Headers.ContentLength; ranges = ranges || response.StatusCode == HttpStatusCode.PartialContent && response.Content.Headers.ContentRange?.Length > 0; contentType = response.Content.Headers.ContentType?.MediaType ?? contentType; fileName = GetFileName(response, address, fileName); etag ??= response.Headers.ETag?.ToString(); lastModified ??= response.Content.Headers.LastModified; } }
        catch (HttpRequestException) { failures++; }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { failures++; }
        return new FileProbeResult(fileName, size, ranges, contentType, etag, lastModified, failures < 2);
    }
    /// <summary>Fast metadata-only probe (HEAD), falling back to the full probe.</summary>
    public async Task<FileProbeResult> InspectHeadAsync(Uri address, IReadOnlyDictionary<string, string>? headers, CancellationToken cancellationToken = default)
    {
        var fileName = SafeFileName(Uri.UnescapeDataString(Path.GetFileName(address.LocalPath)));
        // Unlike InspectAsync, request errors here are not caught and reach the caller.
        using var head = NewMessage(HttpMethod.Head, address, headers);
        using var response = await _client.SendAsync(head, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            var etag = response.Headers.ETag?.ToString();
            var modified = response.Content.Headers.LastModified;
            var length = response.Content.Headers.ContentLength;
            // A bare 200 with Content-Length 0 and no validators, or any non-success status, falls
            // through to the full probe, which sends the HEAD again.
            if (!string.IsNullOrWhiteSpace(etag) || modified is not null || length is > 0)
                return new FileProbeResult(GetFileName(response, address, fileName), length, response.Headers.AcceptRanges.Any(x => x.Equals("bytes", StringComparison.OrdinalIgnoreCase)),
                    response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream", etag, modified);
        }
        return await InspectAsync(address, headers, cancellationToken).ConfigureAwait(false);
    }
    private static HttpRequestMessage NewMessage(HttpMethod method, Uri address, IReadOnlyDictionary<string, string>? headers)
    {
        var request = new HttpRequestMessage(method, address);
        // TryAddWithoutValidation returns false rather than throwing, so a header the request
        // collection refuses is skipped silently.
        if (headers is not null) foreach (var header in headers) request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        return request;
    }
    /// <summary>
    /// The name found so far is passed to the Content-Disposition parser as its fallback.
    /// </summary>
    private static string GetFileName(HttpResponseMessage response, Uri address, string fallback) => ContentDispositionFileNameParser.ExtractFileName(response.Content.Headers, address, fallback);
    private static string SafeFileName(string value) => SecurityValidator.SanitizeFileName(value, "download.bin", 200);
    public void Dispose() => _client.Dispose();
}
