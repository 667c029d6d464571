/*
 * Downloads one HTML page and turns its tag attributes into a deduplicated list of resources, each
 * with an absolute URL, a file name, a category and an extension. GrabPageAsync fetches the page
 * and passes the body to the static ExtractLinksFromHtml, which can also be called on HTML already
 * in hand. That method matches tags with AttributeUrlRegex, filters and resolves each URL through
 * SecurityValidator, and labels it with ClassifyResource. The HttpClient is the only instance
 * state.
 */
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace LanmeTro.Downloader.Core;

public sealed class SiteGrabberService : IDisposable
{
    /// <summary>
    /// Captures the tag, the attribute and the URL in double-quoted, single-quoted or bare form.
    /// The \b after the tag keeps &lt;abbr&gt; from matching as &lt;a&gt;. Since a match must begin
    /// at &lt;, each tag yields at most one URL, the first href, src or data-src found in it.
    /// </summary>
    private static readonly Regex AttributeUrlRegex = new(
        "<(?<tag>a|img|video|audio|source|embed|link)\\b[^>]*?\\b(?<attr>href|src|data-src)\\s*=\\s*(?:\"(?<url>[^\"]+)\"|'(?<url>[^']+)'|(?<url>[^\\s\"'>]+))",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mkv", ".webm", ".mov", ".avi", ".flv", ".wmv", ".m4v", ".m3u8", ".ts", ".mpg", ".mpeg", ".3gp" };
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".m4a", ".aac", ".wav", ".flac", ".ogg", ".opus", ".wma" };
    private static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase) { ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz", ".iso", ".exe", ".msi", ".apk", ".dmg" };
    private static readonly HashSet<string> DocumentExtensions = new(StringComparer.OrdinalIgnoreCase) { ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".epub", ".txt", ".csv" };
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg", ".bmp", ".ico", ".tiff" };

    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor built the client, so Dispose never disposes a client the
    /// caller still holds.
    /// </summary>
    private readonly bool _disposeClient;

    public SiteGrabberService(HttpClient? httpClient = null)
    {
        if (httpClient is not null)
        {
            _httpClient = httpClient;
            _disposeClient = false;
            return;
        }

        _httpClient = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.All
        })
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("LanmeTroDownloader/1.0 (+https://downloader.example)");
        _disposeClient = true;
    }

    public async Task<IReadOnlyList<GrabbedResourceItem>> GrabPageAsync(Uri pageUri, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pageUri);

        // The request goes to safeUri as the validator returns it, not to the raw argument, and a
        // rejected URL throws before any request is sent.
        if (!SecurityValidator.IsSafeHttpUri(pageUri.AbsoluteUri, out var safeUri))
        {
            throw new ArgumentException("Only valid HTTP and HTTPS URLs are supported by Site Grabber.", nameof(pageUri)).WithErrorCode(DownloadErrorCode.SiteGrabberInvalidUrl);
        }

        // Headers-only completion lets EnsureSuccessStatusCode throw on a non-2xx status before
        // the body is read, and the body is then read whole as a string.
        using var response = await _httpClient.GetAsync(safeUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var html = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return ExtractLinksFromHtml(safeUri, html);
    }

    public static IReadOnlyList<GrabbedResourceItem> ExtractLinksFromHtml(Uri baseUri, string html)
    {
        ArgumentNullException.ThrowIfNull(baseUri);
        if (string.IsNullOrWhiteSpace(html))
        {
            return Array.Empty<GrabbedResourceItem>();
        }

        var items = new List<GrabbedResourceItem>();
        var seenUrls = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match match in AttributeUrlRegex.Matches(html))
        {
            // Entities are decoded before resolving, so a query written as a=1&amp;b=2 becomes
            // a=1&b=2.
            var value = WebUtility.HtmlDecode(match.Groups["url"].Value).Trim();
            if (string.IsNullOrWhiteSpace(value) || value.StartsWith('#') || value.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) || value.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!Uri.TryCreate(baseUri, value, out var candidate) || !SecurityValidator.IsSafeHttpUri(candidate.AbsoluteUri, out var safeCandidate))
            {
                continue;
            }

            // The fragment is dropped before the seen-set check, so page#a and page#b give one
            // item, the first one met.
            var normalized = new UriBuilder(safeCandidate) { Fragment = string.Empty }.Uri;
            if (!seenUrls.Add(normalized.AbsoluteUri) || !SecurityValidator.IsEthicalAndAuthorizedUri(normalized, out _))
            {
                continue;
            }

            var tag = match.Groups["tag"].Value.ToLowerInvariant();
            // Takes the last path segment, percent-decoded: /files/My%20Doc.pdf gives My Doc.pdf
            // and .pdf. A path ending in / gives an empty name and extension.
            var fileNameCandidate = Uri.UnescapeDataString(Path.GetFileName(normalized.AbsolutePath));
            var extension = Path.GetExtension(fileNameCandidate).ToLowerInvariant();
            var category = ClassifyResource(tag, extension);
            // The fallback is numbered by the items kept so far. For the third kept item it is
            // resource_3 plus the extension, or resource_3.html when there is none, and the stored
            // extension also defaults to .html.
            var fallback = string.IsNullOrWhiteSpace(extension) ? $"resource_{items.Count + 1}.html" : $"resource_{items.Count + 1}{extension}";
            var fileName = SecurityValidator.SanitizeFileName(fileNameCandidate, fallback);
            items.Add(new GrabbedResourceItem(normalized, fileName, category, string.IsNullOrEmpty(extension) ? ".html" : extension, tag));
        }

        return items;
    }

    /// <summary>
    /// The first matching line wins: &lt;img src=clip.mp4&gt; is Video because the video check runs
    /// first, and &lt;video src=song.mp3&gt; is Video too. Archive and document types come only
    /// from the extension, and an &lt;a&gt; link with no known extension is Web Pages.
    /// </summary>
    private static string ClassifyResource(string tag, string extension)
    {
        if (VideoExtensions.Contains(extension) || tag == "video") return "Video";
        if (AudioExtensions.Contains(extension) || tag == "audio") return "Music";
        if (ArchiveExtensions.Contains(extension)) return "Compressed";
        if (DocumentExtensions.Contains(extension)) return "Documents";
        if (ImageExtensions.Contains(extension) || tag == "img") return "Images";
        return "Web Pages";
    }

    public void Dispose()
    {
        if (_disposeClient) _httpClient.Dispose();
    }
}
