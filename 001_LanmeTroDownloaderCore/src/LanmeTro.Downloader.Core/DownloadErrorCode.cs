namespace LanmeTro.Downloader.Core;

/// <summary>
/// Stable error codes carried by <see cref="DownloaderException"/> and by the
/// <c>Exception.Data["ErrorCode"]</c> entry of any exception the engine raises.
/// </summary>
public enum DownloadErrorCode
{
    Unknown,
    Internal,
    InvalidInput,
    InvalidUrl,
    UnsupportedProtocol,
    PolicyBlocked,
    EthicalPolicyBlocked,
    Guard,
    InsufficientDiskSpace,
    NativeMessagingHeaderInvalid,
    NativeMessagingFrameTooLarge,
    ServerRangeNotHonored,
    RangePrematureEnd,
    SegmentVerificationFailed,
    SegmentCoverageMismatch,
    ZipRangeNotSupported,
    ZipEocdNotFound,
    ZipExtractionCancelledLimits,
    ZipExtractionPathTraversal,
    ZipExtractionRatioExceeded,
    SiteGrabberInvalidUrl,
    DuplicateDetectorFolderRequired,
    CredentialVaultPasswordRequired
}
