using LanmeTro.Downloader.Data;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Represents a reason why a download or extraction request should be blocked due to ethical policy.
/// </summary>
/// <param name="Domain">The specific or expanded content domain being blocked.</param>
/// <param name="Pattern">The wildcard pattern that triggered the block.</param>
/// <param name="MessageEn">User-facing message in English explaining why the block was triggered.</param>
/// <param name="MessageAr">User-facing message in Arabic explaining why the block was triggered.</param>
/// <param name="AlternativeUrl">An alternative official source URL to suggest to the user.</param>
public sealed record PolicyBlockReason(
    DownloadErrorCode ErrorCode,
    string Domain,
    string Pattern,
    string MessageEn,
    string MessageAr,
    string AlternativeUrl = "")
{
    /// <summary>
    /// Back-compat constructor (3-arg positional usage).
    /// </summary>
    public PolicyBlockReason(string domain, string reasonMessage, string alternativeUrl = "")
        : this(DownloadErrorCode.EthicalPolicyBlocked, domain, string.Empty, reasonMessage, reasonMessage, alternativeUrl)
    {
    }

    /// <summary>Back-compat: returns the single reason message (Arabic for an Arabic UI culture, otherwise English).</summary>
    public string ReasonMessage =>
        System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("ar", StringComparison.OrdinalIgnoreCase)
            ? MessageAr
            : MessageEn;

    /// <summary>
    /// Returns the reason message in Arabic when Arabic is requested (or, with no language given,
    /// when the current UI culture is Arabic); otherwise in English.
    /// </summary>
    public string GetMessage(string? language = null)
    {
        // An explicit language overrides the UI culture. Any non-null value other than "ar",
        // including "ar-SA" or an empty string, returns English even under an Arabic culture. For
        // the culture check, "ar-EG" reduces to "ar" and counts as Arabic.
        if (string.Equals(language, "ar", StringComparison.OrdinalIgnoreCase)
            || (language is null
                && System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals(
                    "ar",
                    StringComparison.OrdinalIgnoreCase)))
        {
            // Items built with the three-argument constructor carry the same text in both
            // languages.
            return MessageAr;
        }

        return MessageEn;
    }
}
