namespace LanmeTro.Downloader.Core;

/// <summary>
/// Convenience extensions for reading/writing the stable <see cref="DownloadErrorCode"/>
/// on any <see cref="Exception"/>, working even for plain <see cref="InvalidOperationException"/>s
/// that only carry the value in <see cref="Exception.Data"/>.
/// </summary>
public static class DownloadErrorExtensions
{
    /// <summary>Stamps the exception's <see cref="Exception.Data"/> bag with <see cref="DownloadErrorCode"/>.</summary>
    public static T WithErrorCode<T>(this T ex, DownloadErrorCode errorCode)
        where T : Exception
    {
        // The key must match the one DownloaderException and DownloadException.Create write, or
        // GetErrorCode falls back to Unknown. Any earlier value is overwritten, and the same
        // instance is returned so the call can sit inside a throw expression.
        ex.Data["ErrorCode"] = errorCode;
        return ex;
    }

    /// <summary>
    /// Resolves the stable <see cref="DownloadErrorCode"/> carried by an exception,
    /// preferring the typed property on <see cref="DownloadException"/>, falling back
    /// to the <see cref="Exception.Data"/> bag, and finally <see cref="DownloadErrorCode.Unknown"/>.
    /// </summary>
    public static DownloadErrorCode GetErrorCode(this Exception ex)
    {
        // The typed property wins over the Data bag. Data stays writable, so after a later
        // WithErrorCode call the two can differ.
        if (ex is DownloadException typed)
        {
            return typed.ErrorCode;
        }

        // The type test means a value of another type under the key, such as an int or string,
        // also yields Unknown.
        if (ex.Data.Contains("ErrorCode") && ex.Data["ErrorCode"] is DownloadErrorCode code)
        {
            return code;
        }

        return DownloadErrorCode.Unknown;
    }
}
