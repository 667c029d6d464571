using System.Net;
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public class DnsOverHttpsResolverTests
{
    [Theory]
    [InlineData("Cloudflare", null, DnsOverHttpsResolver.CloudflareEndpoint)]
    [InlineData("CloudflareFamily", null, DnsOverHttpsResolver.CloudflareFamilyEndpoint)]
    [InlineData("google", null, DnsOverHttpsResolver.GoogleEndpoint)]
    [InlineData("Quad9", null, DnsOverHttpsResolver.Quad9Endpoint)]
    [InlineData("Custom", " https://doh.example/dns-query ", "https://doh.example/dns-query")]
    [InlineData("Custom", "http://doh.example/dns-query", DnsOverHttpsResolver.CloudflareEndpoint)]
    public void ResolveProviderEndpoint_maps_the_provider_names(string provider, string? custom, string expected) =>
        Assert.Equal(expected, DnsOverHttpsResolver.ResolveProviderEndpoint(provider, custom));

    private const string Answer = """
        {"Status":0,"Answer":[
          {"name":"files.example","type":5,"TTL":10,"data":"cdn.example."},
          {"name":"cdn.example","type":1,"TTL":120,"data":"192.0.2.10"},
          {"name":"cdn.example","type":1,"TTL":60,"data":"192.0.2.11"},
          {"name":"cdn.example","type":1,"TTL":60,"data":"not-an-ip"}]}
        """;

    [Fact]
    public async Task ResolveIPv4Async_queries_the_endpoint_once_and_caches_the_answer()
    {
        string? query = null, accept = null;
        using var server = new TestHttpServer(c =>
        {
            (query, accept) = (c.Request.Url!.Query, c.Request.Headers["Accept"]);
            TestHttpServer.Send(c, Answer, type: "application/dns-json");
        });
        using var client = new HttpClient();
        using var resolver = new DnsOverHttpsResolver(client, server.Url("dns-query").AbsoluteUri);

        var first = await resolver.ResolveIPv4Async("files.example");
        var second = await resolver.ResolveIPv4Async("FILES.example");

        Assert.Equal([IPAddress.Parse("192.0.2.10"), IPAddress.Parse("192.0.2.11")], first);
        Assert.Same(first, second);
        Assert.Equal(("?name=files.example&type=A", "application/dns-json", 1), (query, accept, server.Requests));
        Assert.Equal([IPAddress.Parse("198.51.100.7")], await resolver.ResolveIPv4Async("198.51.100.7"));
        Assert.Equal(60, DnsOverHttpsResolver.ParseDoHJsonResponse(Answer).MinTtl);
    }

    [Fact]
    public async Task A_configured_proxy_bypasses_doh_and_an_empty_answer_resolves_nothing()
    {
        using var resolver = new DnsOverHttpsResolver(new HttpClient(), "https://doh.invalid/dns-query", proxyConfigured: true);

        Assert.Empty(await resolver.ResolveIPv4Async("files.example"));
        Assert.True(DnsOverHttpsResolver.ShouldBypassDoHForProxy("http://proxy.example:3128"));
        Assert.Equal(([], 300), DnsOverHttpsResolver.ParseDoHJsonResponse("""{"Status":3}"""));
    }
}
