/*
 * Picks a safe file name for a download from HTTP content headers, then from the URL's last path
 * segment, then from defaultFallback. Raw Content-Disposition strings are parsed by regex first,
 * preferring filename* (RFC 5987) over filename, before the framework-parsed ContentDisposition is
 * consulted. Each candidate is decoded by DecodeCandidate and passed through
 * SecurityValidator.SanitizeFileName.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;

namespace LanmeTro.Downloader.Core;

public static partial class ContentDispositionFileNameParser
{
    /// <summary>
    /// Group 1 is the optional charset and group 2 the value after the language apostrophes, ending
    /// at ";" or a line break. Example: filename*=UTF-8''na%C3%AFve.txt gives UTF-8 and
    /// na%C3%AFve.txt, which decodes to naïve.txt.
    /// </summary>
    [GeneratedRegex(@"filename\*\s*=\s*(UTF-8|ISO-8859-1)?'[^']*'([^;\r\n]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Rfc5987FileNameStarRegex();

    /// <summary>
    /// Group 1 holds a quoted value and group 2 a bare token ending at ";" or whitespace.
    /// </summary>
    [GeneratedRegex(@"filename\s*=\s*""([^""]+)""|filename\s*=\s*([^;\s\r\n]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LegacyFileNameRegex();

    public static string ExtractFileName(HttpContentHeaders? contentHeaders, Uri? fallbackUri = null, string defaultFallback = "download.bin")
    {
        if (contentHeaders != null)
        {
            // 1. Standard Content-Disposition parsing
            if (contentHeaders.TryGetValues("Content-Disposition", out var headerValues))
            {
                // The first header value that yields a non-blank name wins.
                foreach (var raw in headerValues)
                {
                    var parsed = ParseFromHeaderValue(raw);
                    if (!string.IsNullOrWhiteSpace(parsed))
                        return SecurityValidator.SanitizeFileName(parsed, defaultFallback);
                }
            }

            var contentDisposition = contentHeaders.ContentDisposition;
            if (contentDisposition != null)
            {
                // The extended FileNameStar is preferred over the plain FileName.
                string candidate = !string.IsNullOrWhiteSpace(contentDisposition.FileNameStar)
                    ? contentDisposition.FileNameStar
                    : contentDisposition.FileName;
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    var decoded = DecodeCandidate(candidate.Trim('"', '\'', ' '));
                    return SecurityValidator.SanitizeFileName(decoded, defaultFallback);
                }
            }
        }

        // 2. Fallback to URL filename
        if (fallbackUri != null)
        {
            var rawPath = System.IO.Path.GetFileName(fallbackUri.AbsolutePath);
            var decodedPath = Uri.UnescapeDataString(rawPath);
            if (!string.IsNullOrWhiteSpace(decodedPath))
                return SecurityValidator.SanitizeFileName(decodedPath, defaultFallback);
        }

        // No name was found, so null is passed together with defaultFallback.
        return SecurityValidator.SanitizeFileName(null, defaultFallback);
    }

    public static string? ParseFileName(string? rawHeaderValue) => ParseFromHeaderValue(rawHeaderValue);

    public static string? ParseFromHeaderValue(string? rawHeaderValue)
    {
        if (string.IsNullOrWhiteSpace(rawHeaderValue))
            return null;

        var rfc5987 = Rfc5987FileNameStarRegex().Match(rawHeaderValue);
        if (rfc5987.Success)
        {
            var encoded = rfc5987.Groups[2].Value.Trim('"', '\'', ' ');
            // "+" is escaped first because UrlDecode turns it into a space, whereas in filename* a
            // plus is literal.
            var decoded = rfc5987.Groups[1].Value.Equals("ISO-8859-1", StringComparison.OrdinalIgnoreCase)
                ? System.Web.HttpUtility.UrlDecode(encoded.Replace("+", "%2B"), Encoding.Latin1)
                : DecodeCandidate(encoded);
            if (!string.IsNullOrWhiteSpace(decoded))
                return SecurityValidator.SanitizeFileName(decoded);
        }

        var legacy = LegacyFileNameRegex().Match(rawHeaderValue);
        if (legacy.Success)
        {
            var candidate = (legacy.Groups[1].Success ? legacy.Groups[1].Value : legacy.Groups[2].Value).Trim('"', '\'', ' ');
            var decoded = DecodeCandidate(candidate);
            if (!string.IsNullOrWhiteSpace(decoded))
                return SecurityValidator.SanitizeFileName(decoded);
        }

        return null;
    }

    private static string DecodeCandidate(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

        // RFC 2047 style Base64: =?UTF-8?B?base64==?=
        if (raw.StartsWith("=?UTF-8?B?", StringComparison.OrdinalIgnoreCase) && raw.EndsWith("?=", StringComparison.Ordinal))
        {
            try
            {
                // Skips the 10-character "=?UTF-8?B?" prefix and drops the closing "?=".
                var base64 = raw[10..^2];
                return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            }
            catch { /* Gracefully fall back */ }
        }

        // Standard URL Unescape
        try
        {
            return Uri.UnescapeDataString(raw);
        }
        catch
        {
            return raw;
        }
    }
}
