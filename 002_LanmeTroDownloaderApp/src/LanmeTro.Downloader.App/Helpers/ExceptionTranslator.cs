/*
 * Builds the error text shown to the user. A single-inner AggregateException is unwrapped first. A
 * PolicyBlockReason, taken from a DownloaderException or from Exception.Data, comes next.
 * Otherwise the error code is mapped to a localized resource key, and when no key fits, the
 * exception's own message or the generic "Error" text is used.
 */
using System.IO;
using System.Net.Http;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.App.Helpers;

/// <summary>
/// Turns an exception into the message shown to the user, in the UI language: the policy reason
/// when a policy blocked the request, a text for the stable error code, else the exception's own message.
/// </summary>
public static class ExceptionTranslator
{
    public static string GetUserFriendlyMessage(Exception ex)
    {
        // An aggregate with several inner exceptions is kept as it is.
        if (ex is AggregateException { InnerExceptions.Count: 1 } aggregate)
        {
            ex = aggregate.InnerExceptions[0];
        }

        var localization = LocalizationManager.Instance;
        // A Data entry of any other type yields null through "as", and the method goes on to the
        // error code.
        var policy = (ex as DownloaderException)?.PolicyReason ?? ex.Data["PolicyReason"] as PolicyBlockReason;
        if (policy is not null)
        {
            var message = policy.GetMessage(localization.Language);
            if (string.IsNullOrWhiteSpace(message)) message = localization["ErrorPolicyBlocked"];
            // An alternative address goes on a new line, formatted through ErrorPolicyAlternative.
            return string.IsNullOrWhiteSpace(policy.AlternativeUrl)
                ? message
                : message + Environment.NewLine + string.Format(localization["ErrorPolicyAlternative"], policy.AlternativeUrl);
        }

        // Codes not listed give no key. For Unknown, the key is chosen by exception type instead.
        var key = ex.GetErrorCode() switch
        {
            DownloadErrorCode.InvalidUrl or DownloadErrorCode.SiteGrabberInvalidUrl => "ErrorInvalidUrl",
            DownloadErrorCode.UnsupportedProtocol => "ErrorUnsupportedProtocol",
            DownloadErrorCode.PolicyBlocked or DownloadErrorCode.EthicalPolicyBlocked => "ErrorPolicyBlocked",
            DownloadErrorCode.InsufficientDiskSpace => "ErrorInsufficientDiskSpace",
            DownloadErrorCode.ZipExtractionCancelledLimits or DownloadErrorCode.ZipExtractionRatioExceeded => "ZipExtractionCancelledLimits",
            DownloadErrorCode.ZipExtractionPathTraversal => "ErrorZipPathTraversal",
            DownloadErrorCode.CredentialVaultPasswordRequired => "VaultMasterPasswordRequired",
            DownloadErrorCode.ServerRangeNotHonored or DownloadErrorCode.RangePrematureEnd
                or DownloadErrorCode.SegmentVerificationFailed or DownloadErrorCode.SegmentCoverageMismatch => "ErrorTransferIntegrity",
            DownloadErrorCode.Unknown => ex switch
            {
                HttpRequestException or TimeoutException => "ErrorNetwork",
                UnauthorizedAccessException => "ErrorAccessDenied",
                IOException => "ErrorFile",
                _ => null
            },
            _ => null
        };

        if (key is null)
        {
            return string.IsNullOrWhiteSpace(ex.Message) ? localization["Error"] : ex.Message;
        }

        // The localized text receives the exception message as its first format argument.
        return string.Format(localization[key], ex.Message);
    }
}
