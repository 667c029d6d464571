/*
 * Holds the JSON-bound ethical streaming policy: a document with a list of allowed non-media
 * extensions and a set of restricted platform rules, each with domains, stream path patterns and
 * official-option texts in Arabic and English. Both records keep their optional lists in private
 * fields. Their getters return an empty array in place of null, so callers can enumerate them
 * without null checks. Each record can be filled either through init setters, as JSON binding
 * does, or through its positional constructor.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LanmeTro.Downloader.Core;
public sealed record RestrictedPlatformRule
{
    private readonly IReadOnlyList<string> _domains;
    private readonly IReadOnlyList<string> _streamPathPatterns;

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; init; }

    [JsonPropertyName("domain")]
    public string SingleDomain { get; init; }

    [JsonPropertyName("domains")]
    public IReadOnlyList<string> Domains
    {
        get
        {
            // A non-empty "domains" list takes priority. An empty or absent list falls back to the
            // single "domain" value, so {"domain":"a.com"} yields ["a.com"], and a blank domain
            // yields an empty list.
            if (_domains is { Count: > 0 })
                return _domains;

            return string.IsNullOrWhiteSpace(SingleDomain)
                ? Array.Empty<string>()
                : [SingleDomain];
        }
        init => _domains = value;
    }

    [JsonPropertyName("streamPathPatterns")]
    public IReadOnlyList<string> StreamPathPatterns
    {
        get => _streamPathPatterns ?? Array.Empty<string>();
        init => _streamPathPatterns = value;
    }

    [JsonPropertyName("officialOptionAr")]
    public string OfficialOptionAr { get; init; } = "";

    [JsonPropertyName("officialOptionEn")]
    public string OfficialOptionEn { get; init; } = "";

    /// <summary>
    /// Uses DisplayName when Name is blank, and "" when DisplayName is also null, so the result is
    /// never null.
    /// </summary>
    public string EffectiveName => string.IsNullOrWhiteSpace(Name) ? DisplayName ?? "" : Name;

    public RestrictedPlatformRule()
    {
    }

    /// <summary>
    /// Null lists become empty arrays and null option texts become "". DisplayName and SingleDomain
    /// stay unset on this path.
    /// </summary>
    public RestrictedPlatformRule(string Name, IReadOnlyList<string> Domains, IReadOnlyList<string> StreamPathPatterns, string OfficialOptionAr, string OfficialOptionEn)
    {
        this.Name = Name;
        _domains = Domains ?? Array.Empty<string>();
        _streamPathPatterns = StreamPathPatterns ?? Array.Empty<string>();
        this.OfficialOptionAr = OfficialOptionAr ?? "";
        this.OfficialOptionEn = OfficialOptionEn ?? "";
    }
}

public sealed record EthicalStreamingPolicyDocument
{
    private readonly IReadOnlyList<string> _nonMediaAllowedExtensions;
    private readonly IReadOnlyList<RestrictedPlatformRule> _restrictedPlatforms;

    [JsonPropertyName("version")]
    public string Version { get; init; }

    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; init; }

    [JsonPropertyName("nonMediaAllowedExtensions")]
    public IReadOnlyList<string> NonMediaAllowedExtensions
    {
        get => _nonMediaAllowedExtensions ?? Array.Empty<string>();
        init => _nonMediaAllowedExtensions = value;
    }

    [JsonPropertyName("restrictedPlatforms")]
    public IReadOnlyList<RestrictedPlatformRule> RestrictedPlatforms
    {
        get => _restrictedPlatforms ?? Array.Empty<RestrictedPlatformRule>();
        init => _restrictedPlatforms = value;
    }

    public EthicalStreamingPolicyDocument()
    {
    }

    /// <summary>
    /// Null lists become empty arrays. SchemaVersion is left unset when this constructor is used.
    /// </summary>
    public EthicalStreamingPolicyDocument(string Version, IReadOnlyList<string> NonMediaAllowedExtensions, IReadOnlyList<RestrictedPlatformRule> RestrictedPlatforms)
    {
        this.Version = Version;
        _nonMediaAllowedExtensions = NonMediaAllowedExtensions ?? Array.Empty<string>();
        _restrictedPlatforms = RestrictedPlatforms ?? Array.Empty<RestrictedPlatformRule>();
    }
}
