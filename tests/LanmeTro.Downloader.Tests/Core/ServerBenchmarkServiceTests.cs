/*
 * Checks mirror benchmarking against a local server that answers with range support, without it,
 * or with a 500, plus one mirror on a restricted platform. The assertions expect reachable mirrors
 * first, then the HTTP failure, then the refused mirror, with repeated URLs collapsed.
 */
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public class ServerBenchmarkServiceTests
{
    [Fact]
    public async Task BenchmarkMirrorsAsync_puts_reachable_mirrors_first_and_notes_range_support()
    {
        var data = new byte[100_000];
        using var server = new TestHttpServer(c =>
        {
            switch (c.Request.Url!.AbsolutePath)
            {
                case "/ranged.bin": TestHttpServer.SendRanged(c, data); break;
                case "/plain.bin": TestHttpServer.Send(c, data); break;
                default: TestHttpServer.Send(c, "", 500); break;
            }
        });
        using var service = new ServerBenchmarkService();

        var results = await service.BenchmarkMirrorsAsync(
            [new Uri("https://www.netflix.com/watch/1"), server.Url("broken.bin"), server.Url("plain.bin"), server.Url("ranged.bin"), server.Url("plain.bin")]);

        // Five mirrors are given, but plain.bin appears twice, so there are four results.
        Assert.Equal(4, results.Count);
        // The order of the two reachable mirrors is not checked, so they are sorted by path before
        // comparing.
        var reachable = results.Take(2).OrderBy(r => r.MirrorUri.AbsolutePath).ToList();
        Assert.Equal([("/plain.bin", true, 200, false), ("/ranged.bin", true, 206, true)],
            reachable.Select(r => (r.MirrorUri.AbsolutePath, r.IsReachable, r.StatusCode, r.SupportsRanges)));
        Assert.All(reachable, r => Assert.True(r.EstimatedSpeedKbps > 0));
        Assert.Equal((server.Url("broken.bin"), false, 500, "HTTP 500"), (results[2].MirrorUri, results[2].IsReachable, results[2].StatusCode, results[2].ErrorMessage));
        // The restricted mirror is reported as unreachable with a latency of double.MaxValue and
        // sorts last.
        Assert.Equal(("www.netflix.com", false, double.MaxValue), (results[3].MirrorUri.Host, results[3].IsReachable, results[3].LatencyMs));
    }
}
