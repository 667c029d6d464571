/*
 * Masks credentials in free text and builds a diagnostic report whose URLs, error messages, proxy
 * address and notes all pass through RedactSecrets. RedactSecrets runs five regex replacements in
 * turn, each keeping the matched prefix and replacing only the secret part.
 * ExportDiagnosticLogAsync builds that report and writes it as UTF-8, creating the target
 * directory first.
 */
using System.Text;
using System.Text.RegularExpressions;
using LanmeTro.Downloader.Data;

namespace LanmeTro.Downloader.Core;

public static partial class DiagnosticLogRedactor
{
    [GeneratedRegex(@"(?i)(https?://)([^/\s:@]+):([^/\s@]+)@", RegexOptions.CultureInvariant)]
    private static partial Regex UrlUserInfoRegex();

    /// <summary>
    /// Names match case-insensitively, and only right after "?" or "&amp;"; the value ends at
    /// &amp;, #, whitespace or a quote. Example: ?sig=abc&amp;x=1 becomes ?sig=[REDACTED]&amp;x=1.
    /// </summary>
    [GeneratedRegex(@"(?i)([?&](?:token|access_token|refresh_token|id_token|sig|signature|key|api_key|apikey|secret|password|passwd|pwd|auth|session|sessionid|x-amz-signature|x-amz-credential|x-amz-security-token|sp|sv|se|sr)=)([^&#\s""']+)", RegexOptions.CultureInvariant)]
    private static partial Regex SensitiveQueryParamRegex();

    /// <summary>
    /// Keeps the header name and scheme word and replaces the rest of the line; only Basic, Bearer,
    /// Digest and Token are matched.
    /// </summary>
    [GeneratedRegex(@"(?i)((?:Proxy-)?Authorization\s*:\s*(?:Basic|Bearer|Digest|Token)\s+)[^\r\n]+", RegexOptions.CultureInvariant)]
    private static partial Regex AuthHeaderRegex();

    /// <summary>
    /// Everything after the colon up to the line end is replaced.
    /// </summary>
    [GeneratedRegex(@"(?i)((?:Set-)?Cookie\s*:\s*)[^\r\n]+", RegexOptions.CultureInvariant)]
    private static partial Regex CookieHeaderRegex();

    /// <summary>
    /// Matches JSON string values of the listed keys only; $2 restores the closing quote so the
    /// JSON shape survives, and an empty value is replaced too.
    /// </summary>
    [GeneratedRegex(@"(?i)(""(?:password|proxypassword|secret|token|authorization|cipherbase64)""\s*:\s*"")[^""]*("")", RegexOptions.CultureInvariant)]
    private static partial Regex JsonSecretFieldRegex();

    public static string RedactSecrets(string? rawText)
    {
        // Null and empty input both yield an empty string.
        if (string.IsNullOrEmpty(rawText)) return string.Empty;

        string redacted = UrlUserInfoRegex().Replace(rawText, "$1***:***@");
        redacted = SensitiveQueryParamRegex().Replace(redacted, "$1[REDACTED]");
        redacted = AuthHeaderRegex().Replace(redacted, "$1[REDACTED]");
        redacted = CookieHeaderRegex().Replace(redacted, "$1[REDACTED]");
        redacted = JsonSecretFieldRegex().Replace(redacted, "$1[REDACTED]$2");

        return redacted;
    }

    public static string BuildDiagnosticReport(DownloaderSettings settings, IEnumerable<DownloadItemEntity> items, string? additionalNotes = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(items);

        var sb = new StringBuilder();
        sb.AppendLine("=== LanmeTro Downloader — Redacted Diagnostic Report ===");
        sb.AppendLine($"Generated UTC : {DateTimeOffset.UtcNow:O}");
        sb.AppendLine($"OS Version    : {Environment.OSVersion}");
        sb.AppendLine($".NET Runtime  : {Environment.Version}");
        sb.AppendLine($"Connections   : Default={settings.DefaultConnections}, Ceiling={settings.EffectiveMaxConnectionsCeiling}, PerHost={settings.MaxConnectionsPerHost}");
        sb.AppendLine($"DoH Enabled   : {settings.EnableDnsOverHttps} ({settings.DnsOverHttpsProvider})");
        // The proxy address itself is redacted, so credentials embedded in it are masked.
        sb.AppendLine($"Proxy Active  : {!string.IsNullOrWhiteSpace(settings.ProxyAddress)} ({RedactSecrets(settings.ProxyAddress)})");
        sb.AppendLine($"MOTW Enabled  : {settings.ApplyMarkOfTheWeb}");
        sb.AppendLine();

        sb.AppendLine("--- Download Queue Summary (Redacted) ---");
        foreach (var item in items)
        {
            var safeUrl = RedactSecrets(item.Url);
            var safeError = RedactSecrets(item.ErrorMessage);

            // A null TotalBytes is shown as -1, and only the file name of SavePath is printed,
            // without its directory.
            sb.AppendLine($"[{item.Status}] Id={item.Id:N} | File={Path.GetFileName(item.SavePath)} | Bytes={item.DownloadedBytes}/{item.TotalBytes ?? -1} | Ranges={item.ResumeCapability} | Url={safeUrl}");
            if (!string.IsNullOrWhiteSpace(safeError))
                sb.AppendLine($"   LastError: {safeError}");
        }

        if (!string.IsNullOrWhiteSpace(additionalNotes))
        {
            sb.AppendLine();
            sb.AppendLine("--- Additional Diagnostic Notes ---");
            sb.AppendLine(RedactSecrets(additionalNotes));
        }

        return sb.ToString();
    }

    public static async Task ExportDiagnosticLogAsync(string destinationFilePath, DownloaderSettings settings, IEnumerable<DownloadItemEntity> items, string? additionalNotes = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFilePath);
        var report = BuildDiagnosticReport(settings, items, additionalNotes);
        // Resolving the full path first gives a directory even for a bare relative file name.
        var dir = Path.GetDirectoryName(Path.GetFullPath(destinationFilePath));
        Directory.CreateDirectory(dir!);
        await File.WriteAllTextAsync(destinationFilePath, report, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
    }
}
