// <summary>
// اسکریپت هسته پردازش تمام اشکال منبع تورنت:
// ۱. تجزیه لینک‌های مگنت (Magnet URIs) و استخراج هش، عنوان، حجم و ترکرها.
// ۲. پارس کردن فایل‌های تورنت (.torrent) و استخراج فراداده‌ها.
// ۳. ساخت مگنت از فایل‌های تورنت (برای ارسال به وب‌هوک n8n).
// ۴. اعتبارسنجی ترکرها بر اساس سیاست اخلاقی (Ethical Policy).
// </summary>

using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;
using MonoTorrent;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// نمایشگر توصیفی منبع تورنت پس از تجزیه سرتاسری.
/// </summary>
/// <param name="IsMagnet">آیا منبع مگنت است؟</param>
/// <param name="RawSource">متن خام ورودی کاربر.</param>
/// <param name="InfoHash">هش اطلاعاتی تورنت بصورت رشته هگزادسیمال.</param>
/// <param name="DisplayName">نام تمیز شده فایل.</param>
/// <param name="TotalBytes">حجم خالص فایل‌ها جمع زده شده.</param>
/// <param name="Trackers">لیست ترکرهای منبع.</param>
/// <param name="Magnet">شیء تجزیه شده مگنت (در صورت مگنت بودن).</param>
/// <param name="Torrent">شیء بارگذاری شده تورنت (در صورت فایل بودن).</param>
public sealed record ParsedTorrentSource(
    bool IsMagnet,
    string RawSource,
    string InfoHash,
    string DisplayName,
    long? TotalBytes,
    IReadOnlyList<Uri> Trackers,
    MagnetLink? Magnet = null,
    Torrent? Torrent = null);

/// <summary>
/// کلاس استاتیک و هسته کاری پردازش، تجزیه و مدیریت تمام عملیات مربوط به منابع تورنت و مگنت.
/// </summary>
public static partial class TorrentParser
{
    // الگوی منظم بهینه‌شده کامپایل‌شده در زمان کامپایل (Source-generated) برای سرعت بالا.
    [GeneratedRegex(@"^magnet:\?xt=urn:btih:[a-zA-Z0-9]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MagnetRegex();

    /// <summary>
    /// آیا متن ورودی یک لینک تورنت (مگنت یا فایل محلی .torrent) است؟
    /// </summary>
    /// <param name="source">متن ورودی.</param>
    /// <returns>بوده یا نبودن تطبیق.</returns>
    public static bool IsTorrentSource(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return false;
        }

        string cleaned = source.Trim().Trim('"');

        // تشخیص مستقیم مگنت لینک با بهینه‌ترین روش.
        if (cleaned.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // جلوگیری از اشتباه گرفتن HTTP URLs با فایل تورنت محلی.
        if (cleaned.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            cleaned.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // پسوند .torrent (نام‌گذاری بر مبنای نام فایل یا مسیر مطلق/UNC).
        if (cleaned.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// تشخیص آنی مگنت لینک.
    /// </summary>
    public static bool IsMagnetLink(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return false;
        }

        string cleaned = source.Trim().Trim('"');
        return cleaned.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// تشخیص آنی لینک محلی و فایل تورنت (بدون دسترسی به شبکه).
    /// </summary>
    public static bool IsTorrentFile(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return false;
        }

        string cleaned = source.Trim().Trim('"');

        // جلوگیری از اشتباه گرفتن HTTP URLs.
        if (cleaned.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            cleaned.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (cleaned.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase))
        {
            if (File.Exists(cleaned))
            {
                return true;
            }

            if (Uri.TryCreate(cleaned, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeFile)
            {
                if (File.Exists(uri.LocalPath))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// بارگذاری، تجزیه و اعتبارسنجی کامل منبع تورنت (مسیر فایل .torrent یا لینک مگنت)
    /// </summary>
    /// <param name="source">منبع ورودی کاربر.</param>
    /// <param name="parsed">منبع تجزیه شده در خروجی (در صورت موفقیت).</param>
    /// <param name="policyReason">خطای سیاست ترکر در صورت استفاده از ترکرهای غیرمجاز.</param>
    /// <returns>بوده یا نبودن موفقیت تجزیه.</returns>
    public static bool TryParseTorrentSource(
        string source,
        [NotNullWhen(true)] out ParsedTorrentSource? parsed,
        out PolicyBlockReason? policyReason)
    {
        parsed = null;
        policyReason = null;

        if (string.IsNullOrWhiteSpace(source))
        {
            return false;
        }

        string cleanedSource = source.Trim().Trim('"');

        // --- ۱. تجزیه مگنت ---
        if (cleanedSource.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase))
        {
            if (!MagnetLink.TryParse(cleanedSource, out var magnetLink))
            {
                return false;
            }

            var trackers = new List<Uri>();
            if (magnetLink.AnnounceUrls is not null)
            {
                foreach (var trackerStr in magnetLink.AnnounceUrls)
                {
                    if (!string.IsNullOrWhiteSpace(trackerStr) && Uri.TryCreate(trackerStr, UriKind.Absolute, out Uri? uri))
                    {
                        trackers.Add(uri);
                    }
                }
            }

            if (!ValidateTrackersPolicy(trackers, out policyReason))
            {
                return false;
            }

            string hash = magnetLink.InfoHashes.V1OrV2.ToHex();
            string displayName = !string.IsNullOrWhiteSpace(magnetLink.Name)
                ? SecurityValidator.SanitizeFileName(magnetLink.Name, "torrent_" + hash.Substring(0, 8), 200)
                : "torrent_" + hash.Substring(0, 8);

            parsed = new ParsedTorrentSource(
                IsMagnet: true,
                RawSource: cleanedSource,
                InfoHash: hash,
                DisplayName: displayName,
                TotalBytes: null,
                Trackers: trackers,
                Magnet: magnetLink);

            return true;
        }

        // --- ۲. تجزیه فایل تورنت محلی ---
        string? localPath = null;
        if (File.Exists(cleanedSource) && cleanedSource.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase))
        {
            localPath = Path.GetFullPath(cleanedSource);
        }
        else if (Uri.TryCreate(cleanedSource, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeFile &&
                 uri.LocalPath.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase) && File.Exists(uri.LocalPath))
        {
            localPath = uri.LocalPath;
        }

        if (localPath is not null)
        {
            // بستن استثنا جهت جلوگیری از شکست pipeline در صورت تورنت خراب.
            try
            {
                var torrent = MonoTorrent.Torrent.Load(localPath);
                var trackers = new List<Uri>();
                if (torrent.AnnounceUrls is not null)
                {
                    foreach (var tier in torrent.AnnounceUrls)
                    {
                        foreach (var trackerStr in tier)
                        {
                            if (!string.IsNullOrWhiteSpace(trackerStr) && Uri.TryCreate(trackerStr, UriKind.Absolute, out Uri? tUri))
                            {
                                trackers.Add(tUri);
                            }
                        }
                    }
                }

                if (!ValidateTrackersPolicy(trackers, out policyReason))
                {
                    return false;
                }

                string hash = torrent.InfoHashes.V1OrV2.ToHex();
                string displayName = !string.IsNullOrWhiteSpace(torrent.Name)
                    ? SecurityValidator.SanitizeFileName(torrent.Name, "torrent_" + hash.Substring(0, 8), 200)
                    : "torrent_" + hash.Substring(0, 8);

                parsed = new ParsedTorrentSource(
                    IsMagnet: false,
                    RawSource: localPath,
                    InfoHash: hash,
                    DisplayName: displayName,
                    TotalBytes: torrent.Size,
                    Trackers: trackers,
                    Torrent: torrent);

                return true;
            }
            catch
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// ساخت لینک مگنت استاندارد از هش، نام، حجم و ترکرها.
    /// </summary>
    /// <param name="infoHashHex">هش تورنت در فرمت هگزادسیمال.</param>
    /// <param name="displayName">نام فایل.</param>
    /// <param name="totalBytes">حجم کل فایل در بایت.</param>
    /// <param name="trackers">فهرست ترکرهای شبکه.</param>
    /// <returns>لینک مگنت ساخته‌شده.</returns>
    public static string BuildMagnetUri(
        string infoHashHex,
        string? displayName = null,
        long? totalBytes = null,
        IEnumerable<Uri>? trackers = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(infoHashHex);
        var builder = new StringBuilder("magnet:?xt=urn:btih:" + infoHashHex.Trim().ToLowerInvariant());

        if (!string.IsNullOrWhiteSpace(displayName))
        {
            builder.Append("&dn=").Append(Uri.EscapeDataString(displayName.Trim()));
        }

        if (totalBytes.HasValue && totalBytes.Value > 0L)
        {
            builder.Append("&xl=").Append(totalBytes.Value);
        }

        if (trackers is not null)
        {
            var addedTrackers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var tracker in trackers)
            {
                if (tracker is not null)
                {
                    string abs = tracker.AbsoluteUri;
                    if (addedTrackers.Add(abs))
                    {
                        builder.Append("&tr=").Append(Uri.EscapeDataString(abs));
                    }
                }
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// تبدیل آنی و مطمئن فایل .torrent محلی به دیتای مگنت لینک معتبر (برای ارسال در وب‌هوک n8n).
    /// </summary>
    /// <param name="torrentFilePath">مسیر فایل تورنت محلی.</param>
    /// <param name="magnetUri">مگنت تولیدشده در خروجی.</param>
    /// <param name="parsed">تجزیه‌شده.</param>
    /// <param name="errorMessage">پیام خطا.</param>
    /// <returns>موفقیت تبدیل.</returns>
    public static bool TryBuildMagnetUriFromTorrentFile(
        string torrentFilePath,
        [NotNullWhen(true)] out string? magnetUri,
        out ParsedTorrentSource? parsed,
        out string? errorMessage)
    {
        magnetUri = null;
        parsed = null;
        errorMessage = null;

        if (!TryParseTorrentSource(torrentFilePath, out parsed, out var policyReason))
        {
            errorMessage = policyReason?.GetMessage(null) ?? "Failed to read or validate the .torrent file.";
            return false;
        }

        if (parsed.IsMagnet)
        {
            magnetUri = parsed.RawSource;
            return true;
        }

        if (string.IsNullOrWhiteSpace(parsed.InfoHash))
        {
            errorMessage = "Torrent file does not contain a valid InfoHash.";
            return false;
        }

        magnetUri = BuildMagnetUri(parsed.InfoHash, parsed.DisplayName, parsed.TotalBytes, parsed.Trackers);
        return true;
    }

    /// <summary>
    /// بازسازی مگنت لینک برای یک آیتم دانلود از لینک خام، فایل تورنت پوشه موقت یا هش ذخیره‌شده.
    /// </summary>
    /// <param name="rawUrlOrPath">خام لینک یا مسیر فایل منبع ذخیره شده.</param>
    /// <param name="fallbackInfoHash">هش جایگزین در صورت نبود منبع.</param>
    /// <param name="fallbackDisplayName">نام فایل نهایی متادیتا.</param>
    /// <param name="fallbackTotalBytes">حجم نهایی فایل تورنت.</param>
    /// <param name="tempFolder">مسیر پوشه موقت حاوی فایل source.torrent.</param>
    /// <returns>مگنت لینک آماده استفاده در n8n یا null.</returns>
    public static string? TryBuildMagnetUriForItem(
        string? rawUrlOrPath,
        string? fallbackInfoHash,
        string? fallbackDisplayName,
        long? fallbackTotalBytes = null,
        string? tempFolder = null)
    {
        if (!string.IsNullOrWhiteSpace(rawUrlOrPath))
        {
            string raw = rawUrlOrPath.Trim();
            if (raw.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase))
            {
                return raw;
            }

            if (TryBuildMagnetUriFromTorrentFile(raw, out string? builtMagnet, out var _, out var _))
            {
                return builtMagnet;
            }
        }

        if (!string.IsNullOrWhiteSpace(tempFolder))
        {
            string tempTorrentPath = Path.Combine(tempFolder, "source.torrent");
            if (File.Exists(tempTorrentPath) && TryBuildMagnetUriFromTorrentFile(tempTorrentPath, out string? tempMagnet, out var _, out var _))
            {
                return tempMagnet;
            }
        }

        if (!string.IsNullOrWhiteSpace(fallbackInfoHash))
        {
            return BuildMagnetUri(fallbackInfoHash, fallbackDisplayName, fallbackTotalBytes);
        }

        return null;
    }

    /// <summary>
    /// اعتبارسنجی دقیق ترکرها مطابق سیاست استفاده اخلاقی ما.
    /// </summary>
    public static bool ValidateTrackersPolicy(IEnumerable<Uri>? trackers, out PolicyBlockReason? policyReason)
    {
        policyReason = null;
        if (trackers is null)
        {
            return true;
        }

        foreach (var tracker in trackers)
        {
            if (tracker.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                tracker.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                if (!SecurityValidator.CheckEthicalPolicy(tracker, out var reason))
                {
                    policyReason = reason;
                    return false;
                }
            }
        }

        return true;
    }
}
