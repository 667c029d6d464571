/*
 * Serves a fixed HTML page from a local server and checks which links SiteGrabberService lists as
 * downloadable. It also checks how each link is named, categorised and resolved, and which page
 * URLs are refused.
 */
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public class SiteGrabberServiceTests
{
    /// <summary>
    /// The page mixes double-quoted, single-quoted and unquoted attributes, plus a data-src holding
    /// an HTML entity and a repeated link that differs only by fragment. It also holds links that
    /// must be skipped: a bare fragment, javascript:, mailto:, ftp: and a page on another site.
    /// </summary>
    private const string Page = """
        <html><head><link rel="stylesheet" href="style.css"></head><body>
        <a href="files/setup.zip">setup</a> <a href='files/setup.zip#again'>again</a>
        <img src='/img/logo.png'> <video src=movie.mp4></video> <audio data-src="a&amp;b.mp3"></audio>
        <a href="report.pdf?v=2">report</a> <a href="page">page</a>
        <a href="#top">top</a> <a href="javascript:void(0)">js</a> <a href="mailto:me@example.com">mail</a>
        <a href="ftp://ftp.example/x.zip">ftp</a> <a href="https://www.netflix.com/watch/80100172">film</a>
        </body></html>
        """;

    [Fact]
    public async Task GrabPageAsync_lists_the_downloadable_links_of_a_served_page()
    {
        using var server = new TestHttpServer(c => TestHttpServer.Send(c, Page));
        using var service = new SiteGrabberService();

        var items = await service.GrabPageAsync(server.Url("site/index.html"));

        // Results follow page order. The second setup.zip is dropped as a repeat, the query is
        // stripped from report.pdf, and "a&amp;b.mp3" is decoded to "a&b.mp3".
        Assert.Equal(
            [
                ("style.css", "Web Pages", "link"), ("setup.zip", "Compressed", "a"), ("logo.png", "Images", "img"),
                ("movie.mp4", "Video", "video"), ("a&b.mp3", "Music", "audio"), ("report.pdf", "Documents", "a"), ("page", "Web Pages", "a")
            ],
            items.Select(i => (i.FileName, i.Category, i.SourceTag)));
        // Relative links resolve against the page's folder, while "/img/logo.png" resolves against
        // the server root.
        Assert.Equal(server.Url("site/files/setup.zip"), items[1].Uri);
        Assert.Equal(server.Url("img/logo.png"), items[2].Uri);
        // "page" has no extension of its own yet is reported as .html, matching its Web Pages
        // category.
        Assert.Equal(".html", items[6].Extension);
    }

    [Fact]
    public async Task GrabPageAsync_refuses_other_schemes_and_failed_pages()
    {
        using var server = new TestHttpServer(c => TestHttpServer.Send(c, "gone", 404));
        using var service = new SiteGrabberService();

        // A non-HTTP page URL is refused with an error code, and a 404 page surfaces as
        // HttpRequestException instead of an empty list.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => service.GrabPageAsync(new Uri("ftp://ftp.example/")));
        Assert.Equal(DownloadErrorCode.SiteGrabberInvalidUrl, error.GetErrorCode());
        await Assert.ThrowsAsync<HttpRequestException>(() => service.GrabPageAsync(server.Url("missing.html")));
    }
}
