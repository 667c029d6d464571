using System.Net;
using System.Net.Sockets;
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public class BatchLinkHealthCheckerTests
{
    [Fact]
    public async Task CheckBatchLinksAsync_reports_each_link_and_the_totals()
    {
        using var server = new TestHttpServer(c =>
        {
            switch (c.Request.Url!.AbsolutePath)
            {
                case "/ok.zip":
                    c.Response.AddHeader("Content-Disposition", "attachment; filename=\"real name.zip\"");
                    TestHttpServer.Send(c, new byte[1000]);
                    break;
                case "/private.zip": TestHttpServer.Send(c, "", 401); break;
                default: TestHttpServer.Send(c, "", 404); break;
            }
        });
        var closedPort = new TcpListener(IPAddress.Loopback, 0);
        closedPort.Start();
        var deadUri = new Uri($"http://127.0.0.1:{((IPEndPoint)closedPort.LocalEndpoint).Port}/x.zip");
        closedPort.Stop();

        var report = await BatchLinkHealthChecker.CheckBatchLinksAsync(
            [server.Url("ok.zip"), server.Url("private.zip"), server.Url("missing.zip"), deadUri, new Uri("https://www.netflix.com/watch/1")]);

        Assert.Equal((5, 1, 4, 1000L, 1, 0), (report.TotalChecked, report.HealthyCount, report.BrokenCount, report.TotalKnownBytes, report.AuthRequiredCount, report.RedirectCount));
        Assert.Equal([200, 401, 404, 0, 403], report.Items.Select(i => i.StatusCode));
        Assert.Equal("real name.zip", report.Items[0].SuggestedFileName);
        Assert.Contains("Netflix", report.Items[4].StatusDescription);
        Assert.Equal(3, server.Requests);
    }
}
