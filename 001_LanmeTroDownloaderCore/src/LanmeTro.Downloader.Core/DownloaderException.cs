/*
 * Exposes the error code and optional policy reason as typed properties and also mirrors them into
 * the Data bag, so code reading either form sees the same values.
 */
namespace LanmeTro.Downloader.Core;

public class DownloaderException : InvalidOperationException
{
    public DownloadErrorCode ErrorCode { get; }
    public PolicyBlockReason? PolicyReason { get; }

    public DownloaderException(
        DownloadErrorCode errorCode,
        string message = "",
        Exception? inner = null,
        PolicyBlockReason? policyReason = null)
        : base(message, inner)
    {
        ErrorCode = errorCode;
        PolicyReason = policyReason;

        // Keep the existing Data-bag invariant: every existing catch site reads these keys.
        Data["ErrorCode"] = errorCode;
        // With no policy reason, the PolicyReason key is left out of Data entirely rather than
        // stored as null.
        if (policyReason is not null)
        {
            Data["PolicyReason"] = policyReason;
        }
    }
}
