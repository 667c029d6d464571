namespace LanmeTro.Downloader.Core;

/// <summary>
/// The gate every address passes on its way in (browser host, drops, dialogs, batches):
/// it must be an HTTP(S) URL and the ethical policy of <see cref="SecurityValidator"/> must allow it.
/// A <c>null</c> reason with a <c>false</c> result means the text is not a usable HTTP(S) URL.
/// </summary>
public static class IngressPolicyFilter
{
    public static bool IsUrlAllowed(string? url, out Uri? uri, out PolicyBlockReason? reason)
    {
        reason = null;
        if (!SecurityValidator.IsSafeHttpUri(url, out uri))
        {
            return false;
        }

        if (!SecurityValidator.CheckEthicalPolicy(uri, out reason))
        {
            uri = null;
            return false;
        }

        return true;
    }

    public static bool IsUriAllowed(Uri uri, out PolicyBlockReason? reason)
    {
        reason = null;
        return uri.IsAbsoluteUri && SecurityValidator.IsSafeHttpUri(uri.AbsoluteUri, out _) &&
               SecurityValidator.CheckEthicalPolicy(uri, out reason);
    }

    /// <summary>Checks a replacement address that the user typed for an existing download.</summary>
    public static bool ValidateAddressUpdate(string? address, out Uri? uri, out PolicyBlockReason? reason) =>
        IsUrlAllowed(address?.Trim(), out uri, out reason);

    /// <summary>
    /// Checks text dropped on the drop target: the first line that is not a <c>text/uri-list</c> comment,
    /// without the quotes or angle brackets that browsers and mail programs put around links.
    /// </summary>
    public static bool ValidateDroppedUrl(string? droppedText, out Uri? uri, out PolicyBlockReason? reason)
    {
        var firstLine = droppedText?
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(line => !line.StartsWith('#'));
        return IsUrlAllowed(firstLine?.Trim('"', '\'', '<', '>', ' '), out uri, out reason);
    }

    /// <summary>Returns the allowed addresses of a batch once each, counting the ones refused.</summary>
    public static IEnumerable<Uri> FilterBatchUrls(IReadOnlyList<string>? urls, out int rejected)
    {
        rejected = 0;
        var allowed = new List<Uri>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var url in urls ?? Array.Empty<string>())
        {
            if (!IsUrlAllowed(url, out var uri, out _))
            {
                rejected++;
            }
            else if (seen.Add(uri!.AbsoluteUri))
            {
                allowed.Add(uri);
            }
        }

        return allowed;
    }
}
