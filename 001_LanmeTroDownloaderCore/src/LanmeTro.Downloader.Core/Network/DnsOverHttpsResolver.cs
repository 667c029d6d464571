/*
 * Resolves host names to IP addresses by sending GET queries to a JSON DNS-over-HTTPS endpoint and
 * caching each answer per host. ResolveIPv4Async returns early for proxy bypass, IP literals and
 * unexpired cache entries; otherwise it builds the query URL, sends it, and passes the body to
 * ParseDoHJsonResponse, whose minimum TTL sets how long the entry is cached.
 * ResolveProviderEndpoint maps provider names to endpoint URLs, and CreateHttp3WithFallbackClient
 * builds the client used when none is supplied. Dispose releases only a client the resolver
 * created itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// JSON DNS-over-HTTPS resolver using Cloudflare, Google, or Quad9 endpoints, integrated with
/// a TTL-aware in-memory cache. Proxy-configured calls bypass DoH to prevent local environment bypass.
/// </summary>
public sealed class DnsOverHttpsResolver : IDisposable
{
    public const string CloudflareEndpoint = "https://cloudflare-dns.com/dns-query";
    public const string CloudflareFamilyEndpoint = "https://family.cloudflare-dns.com/dns-query";
    public const string GoogleEndpoint = "https://dns.google/resolve";
    public const string Quad9Endpoint = "https://dns.quad9.net:5053/dns-query";

    private readonly HttpClient _httpClient;
    private readonly bool _disposeClient;
    private readonly string _endpoint;
    private readonly bool _bypassBecauseProxyConfigured;
    /// <summary>
    /// Keys are case-insensitive, so "Example.com" and "example.com" share one entry. Each value
    /// stores an absolute UTC expiry. Two concurrent misses for the same host both query the
    /// endpoint, and the last write wins.
    /// </summary>
    private readonly ConcurrentDictionary<string, (IPAddress[] Addresses, DateTimeOffset Expiry)> _cache = new(StringComparer.OrdinalIgnoreCase);

    public DnsOverHttpsResolver(HttpClient? httpClient = null, string endpoint = CloudflareEndpoint, bool proxyConfigured = false)
    {
        // A non-blank endpoint is used verbatim without validation; only a blank one falls back to
        // Cloudflare.
        _endpoint = string.IsNullOrWhiteSpace(endpoint) ? CloudflareEndpoint : endpoint;
        _bypassBecauseProxyConfigured = proxyConfigured;

        if (httpClient is not null)
        {
            // A caller-supplied client is not owned, so Dispose leaves it open.
            _httpClient = httpClient;
            _disposeClient = false;
        }
        else
        {
            // The self-created client uses a 5-second timeout instead of the factory's 30-second
            // default.
            _httpClient = CreateHttp3WithFallbackClient(TimeSpan.FromSeconds(5), null);
            _disposeClient = true;
        }
    }

    public string Endpoint => _endpoint;
    public bool IsBypassedForProxy => _bypassBecauseProxyConfigured;

    /// <summary>Resolves an endpoint key or URL into a valid HTTPS DoH query URI.</summary>
    public static string ResolveProviderEndpoint(string providerName, string? customEndpoint = null)
    {
        // Names are compared case-insensitively, so "google" maps to GoogleEndpoint.
        if (string.Equals(providerName, "CloudflareFamily", StringComparison.OrdinalIgnoreCase)
            || string.Equals(providerName, "Cloudflare Family (1.1.1.3)", StringComparison.OrdinalIgnoreCase))
        {
            return CloudflareFamilyEndpoint;
        }

        if (string.Equals(providerName, "Google", StringComparison.OrdinalIgnoreCase))
        {
            return GoogleEndpoint;
        }

        if (string.Equals(providerName, "Quad9", StringComparison.OrdinalIgnoreCase))
        {
            return Quad9Endpoint;
        }

        // "Custom" is accepted only if the trimmed value parses as an absolute https URI. An http
        // URL, an unparsable value or any unknown name falls through to Cloudflare.
        if (string.Equals(providerName, "Custom", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(customEndpoint)
            && Uri.TryCreate(customEndpoint.Trim(), UriKind.Absolute, out var uri)
            && uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return uri.AbsoluteUri;
        }

        return CloudflareEndpoint;
    }

    /// <summary>Returns true if DoH queries MUST be bypassed because an HTTP/SOCKS proxy is configured.</summary>
    public static bool ShouldBypassDoHForProxy(string? proxyAddress) => !string.IsNullOrWhiteSpace(proxyAddress);

    /// <summary>Factory for an HttpClient prioritizing HTTP/3 QUIC version 3.0 with Alt-Svc fallback.</summary>
    public static HttpClient CreateHttp3WithFallbackClient(TimeSpan? timeout = null, HttpMessageHandler? customHandler = null)
    {
        // A supplied handler is used as-is. The HttpClient constructor below takes ownership of
        // it, so disposing the client disposes the handler too.
        var handler = customHandler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = System.Net.DecompressionMethods.All
        };

        // RequestVersionOrLower asks for HTTP/3 but lets the connection drop to HTTP/2 or 1.1 when
        // the server or platform cannot use QUIC.
        return new HttpClient(handler)
        {
            Timeout = timeout ?? TimeSpan.FromSeconds(30),
            DefaultRequestVersion = HttpVersion.Version30,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
    }

    /// <summary>Resolves hostname into A addresses. Validates cache before query, bypasses on proxy.</summary>
    public async Task<IReadOnlyList<IPAddress>> ResolveIPv4Async(string host, CancellationToken cancellationToken = default)
    {
        // Null or blank hosts throw before any other check, even when bypassed for a proxy.
        ArgumentException.ThrowIfNullOrWhiteSpace(host);

        if (_bypassBecauseProxyConfigured)
        {
            // Callers get an empty list here, not an exception.
            return Array.Empty<IPAddress>();
        }

        // Literals return without a network call or a cache entry. IPv6 literals are returned as
        // well.
        if (IPAddress.TryParse(host, out var literalIp))
        {
            return [literalIp];
        }

        var now = DateTimeOffset.UtcNow;
        // Expired entries are not removed; they stay until a successful lookup overwrites them.
        if (_cache.TryGetValue(host, out var cached) && cached.Expiry > now)
        {
            return cached.Addresses;
        }

        // An endpoint that already has a query string gets "&". For example, GoogleEndpoint
        // becomes ".../resolve?name=example.com&type=A".
        var separator = _endpoint.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        var requestUri = new Uri($"{_endpoint}{separator}name={Uri.EscapeDataString(host)}&type=A");

        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/dns-json"));

        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // A non-success status throws here, so nothing is cached for that attempt.
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var (addresses, minTtl) = ParseDoHJsonResponse(json);

        // Empty results are never cached, so a name with no usable records is queried again on
        // every call.
        if (addresses.Length > 0)
        {
            // Example: an answer TTL of 5 caches for 30 s, and a TTL of 86400 caches for 3600 s.
            // With no TTL fields at all, minTtl stays at 3600.
            var ttl = TimeSpan.FromSeconds(Math.Clamp(minTtl, 30, 3600));
            _cache[host] = (addresses, now.Add(ttl));
        }

        return addresses;
    }

    /// <summary>Parses raw DoH JSON and returns resolved addresses plus minimum TTL in seconds.</summary>
    public static IReadOnlyList<IPAddress> ParseDohJsonResponse(string json, out int minTtlSeconds)
    {
        var (addresses, ttl) = ParseDoHJsonResponse(json);
        minTtlSeconds = ttl;
        return addresses;
    }

    /// <summary>Parses Cloudflare/Google DoH JSON payloads into resolved IP addresses and respects TTL heuristics.</summary>
    public static (IPAddress[] Addresses, int MinTtl) ParseDoHJsonResponse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            // Blank input yields no addresses and a 300-second TTL instead of throwing. Malformed
            // JSON, however, throws from JsonDocument.Parse.
            return ([], 300);
        }

        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("Answer", out var answer) || answer.ValueKind != JsonValueKind.Array)
        {
            return ([], 300);
        }

        var ips = new List<IPAddress>();
        // Starts at the 3600 ceiling so Math.Min can only lower it.
        int minTtl = 3600;

        foreach (var item in answer.EnumerateArray())
        {
            // A missing or non-numeric type is treated as 0, so the record is skipped like any
            // other non-address record.
            var type = item.TryGetProperty("type", out var typeEl) && typeEl.ValueKind == JsonValueKind.Number
                ? typeEl.GetInt32()
                : 0;

            if (type is 1 or 28) // A (IPv4) or AAAA (IPv6)
            {
                // The TTL counts toward the minimum even when that record's data fails to parse as
                // an address.
                if (item.TryGetProperty("TTL", out var ttlEl) && ttlEl.ValueKind == JsonValueKind.Number)
                {
                    minTtl = Math.Min(minTtl, ttlEl.GetInt32());
                }

                if (item.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.String)
                {
                    var dataStr = dataEl.GetString();
                    if (!string.IsNullOrWhiteSpace(dataStr) && IPAddress.TryParse(dataStr, out var ip))
                    {
                        ips.Add(ip);
                    }
                }
            }
        }

        return (ips.ToArray(), minTtl);
    }

    public void Dispose()
    {
        // Only a client created in the constructor is disposed.
        if (_disposeClient)
        {
            _httpClient.Dispose();
        }
    }
}
