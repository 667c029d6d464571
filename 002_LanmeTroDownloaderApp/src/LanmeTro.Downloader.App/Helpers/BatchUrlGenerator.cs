using System.Globalization;
using System.Text.RegularExpressions;
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.App.Helpers;

/// <summary>What the <c>*</c> of a batch pattern stands for.</summary>
public enum BatchWildcardMode
{
    Numeric
}

/// <summary>
/// A batch pattern such as <c>https://example.com/file_*.zip</c>: the <c>*</c> runs from
/// <paramref name="StartNumber"/> to <paramref name="EndNumber"/> (zero-padded to <paramref name="NumberWidth"/>).
/// </summary>
public sealed record BatchPatternOptions(
    string Pattern,
    BatchWildcardMode Mode,
    int StartNumber,
    int EndNumber,
    int NumberWidth,
    char StartLetter,
    char EndLetter);

/// <summary>Builds the address list of a batch download, from a wildcard pattern or from pasted text.</summary>
public static class BatchUrlGenerator
{
    public static IReadOnlyList<Uri> ExpandPattern(BatchPatternOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.Pattern) || !options.Pattern.Contains('*'))
        {
            throw new DownloaderException(DownloadErrorCode.InvalidInput, "The pattern must contain a * where the number goes.");
        }

        var values = Range(options.StartNumber, options.EndNumber).Select(x => x.ToString("D" + Math.Clamp(options.NumberWidth, 1, 18), CultureInfo.InvariantCulture));

        var result = new List<Uri>();
        foreach (var value in values)
        {
            var address = options.Pattern.Trim().Replace("*", value, StringComparison.Ordinal);
            if (!SecurityValidator.IsSafeHttpUri(address, out var uri))
            {
                throw new DownloaderException(DownloadErrorCode.InvalidUrl, $"Not a valid HTTP or HTTPS address: {address}");
            }

            result.Add(uri);
        }

        return result;
    }

    /// <summary>Every distinct http(s) address in the text, in order.</summary>
    public static IReadOnlyList<Uri> ExtractUrlsFromText(string? text)
    {
        var result = new List<Uri>();
        if (string.IsNullOrWhiteSpace(text)) return result;
        foreach (Match match in Regex.Matches(text, @"https?://[^\s<>""']+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            if (SecurityValidator.IsSafeHttpUri(match.Value.TrimEnd('.', ',', ';', ')', ']', '}'), out var uri) && !result.Contains(uri))
            {
                result.Add(uri);
            }
        }

        return result;
    }

    private static IEnumerable<int> Range(int start, int end)
    {
        var step = start <= end ? 1 : -1;
        for (var i = start; ; i += step)
        {
            yield return i;
            if (i == end) yield break;
        }
    }
}
