/*
 * Writes download items as text and reads them back. SerializeEf2 wraps each item between a "<"
 * line and a ">" line, with the URL and optional referer, user-agent and description lines in
 * between. SerializeTextList writes bare URLs, one per line. Parse accepts both forms and keeps
 * only absolute http or https URLs that have a host, so an item whose URL fails that check is
 * dropped on reading.
 */
namespace LanmeTro.Downloader.Core;

public sealed record Ef2TransferItem(
    string Url,
    string? Referer = null,
    string? UserAgent = null,
    string? Description = null);

public static class Ef2TransferListSerializer
{
    public static string SerializeEf2(IEnumerable<Ef2TransferItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        var builder = new System.Text.StringBuilder();

        foreach (var item in items)
        {
            // Items with a blank URL are skipped, so the output can hold fewer entries than the
            // input.
            if (string.IsNullOrWhiteSpace(item.Url))
                continue;

            builder.AppendLine("<");
            builder.AppendLine(item.Url.Trim());

            if (!string.IsNullOrWhiteSpace(item.Referer))
                builder.AppendLine($"referer: {item.Referer.Trim()}");
            if (!string.IsNullOrWhiteSpace(item.UserAgent))
                builder.AppendLine($"user-agent: {item.UserAgent.Trim()}");
            if (!string.IsNullOrWhiteSpace(item.Description))
                builder.AppendLine($"description: {item.Description.Trim()}");

            builder.AppendLine(">");
        }

        return builder.ToString();
    }

    public static string SerializeTextList(IEnumerable<Ef2TransferItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        var builder = new System.Text.StringBuilder();

        foreach (var item in items)
        {
            if (string.IsNullOrWhiteSpace(item.Url))
                continue;

            builder.AppendLine(item.Url.Trim());
        }

        return builder.ToString();
    }

    public static IReadOnlyList<Ef2TransferItem> Parse(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return [];

        // Windows line endings are folded to LF before splitting, and the per-line Trim then
        // removes any stray trailing CR.
        var normalized = content.Replace("\r\n", "\n", StringComparison.Ordinal);
        var lines = normalized.Split('\n');
        var items = new List<Ef2TransferItem>();

        bool insideBlock = false;
        string? currentUrl = null;
        string? currentReferer = null;
        string? currentUserAgent = null;
        string? currentDescription = null;

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
                continue;

            // An opening marker resets every field, so a block that is never closed is discarded
            // when the next one starts.
            if (line == "<")
            {
                insideBlock = true;
                currentUrl = null;
                currentReferer = null;
                currentUserAgent = null;
                currentDescription = null;
                continue;
            }

            if (line == ">")
            {
                // A closing marker with no preceding "<", or a block without a valid URL, adds
                // nothing.
                if (insideBlock && IsValidHttpUrl(currentUrl))
                {
                    items.Add(new Ef2TransferItem(
                        currentUrl!,
                        currentReferer,
                        currentUserAgent,
                        currentDescription));
                }

                insideBlock = false;
                currentUrl = null;
                continue;
            }

            if (insideBlock)
            {
                // Only the first valid URL in a block counts, and later URL lines and unrecognised
                // lines are ignored. A repeated referer, user-agent or description line overwrites
                // the earlier value.
                if (currentUrl is null && IsValidHttpUrl(line))
                {
                    currentUrl = line;
                    continue;
                }

                if (line.StartsWith("referer:", StringComparison.OrdinalIgnoreCase))
                {
                    currentReferer = line["referer:".Length..].Trim();
                    continue;
                }

                if (line.StartsWith("user-agent:", StringComparison.OrdinalIgnoreCase))
                {
                    currentUserAgent = line["user-agent:".Length..].Trim();
                    continue;
                }

                if (line.StartsWith("description:", StringComparison.OrdinalIgnoreCase))
                {
                    currentDescription = line["description:".Length..].Trim();
                    continue;
                }
            }
            else if (IsValidHttpUrl(line))
            {
                // Outside a block, each valid URL line becomes an item with no metadata, which is
                // how the plain text list is read back.
                items.Add(new Ef2TransferItem(line));
            }
        }

        // A block still open when the input ends is not added.
        return items;
    }

    private static bool IsValidHttpUrl(string? candidate)
    {
        // UriKind.Absolute rejects relative paths, and the scheme check then excludes other
        // schemes such as ftp or file.
        return !string.IsNullOrWhiteSpace(candidate)
               && Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
               && (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                   || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
               && !string.IsNullOrWhiteSpace(uri.Host);
    }
}
