namespace LanmeTro.Downloader.Core;

/// <summary>
/// Exception thrown when a download operation fails, carrying a stable <see cref="DownloadErrorCode"/>.
///
/// Derives from <see cref="DownloaderException"/> (which derives from
/// <see cref="InvalidOperationException"/>), so every existing
/// <c>catch (InvalidOperationException)</c> site and every existing
/// <c>ex.Data["ErrorCode"]</c> read keeps working unchanged. The new typed
/// <see cref="DownloaderException.ErrorCode"/> exposed by the base adds no contract changes.
/// </summary>
public class DownloadException : DownloaderException
{
    /// <summary>
    /// The base constructor also fills the Data bag, so both the property and the Data-bag reads
    /// see the same code.
    /// </summary>
    public DownloadException(
        DownloadErrorCode errorCode,
        string message,
        Exception? innerException = null,
        PolicyBlockReason? policyReason = null)
        : base(errorCode, message, innerException, policyReason)
    {
    }

    /// <summary>
    /// Factory retained for backward-compatibility with existing call sites that
    /// use <see cref="DownloadException.Create"/>. Returns an
    /// <see cref="InvalidOperationException"/> (not <see cref="DownloadException"/>)
    /// carrying the code and policy reason in its <see cref="Exception.Data"/> bag.
    /// New code should throw <see cref="DownloadException"/> directly so the
    /// stable <see cref="DownloaderException.ErrorCode"/> property is populated.
    /// </summary>
    public static InvalidOperationException Create(
        DownloadErrorCode code,
        string message,
        PolicyBlockReason? policy = null)
    {
        // This is a plain InvalidOperationException, so catch (DownloaderException) will not match
        // it. The code can only be recovered through the Data bag, for example with GetErrorCode.
        var ex = new InvalidOperationException(message);
        ex.Data["ErrorCode"] = code;
        // With no policy, the PolicyReason key is absent rather than null, so readers must check
        // Contains first.
        if (policy is not null)
        {
            ex.Data["PolicyReason"] = policy;
        }

        return ex;
    }
}
