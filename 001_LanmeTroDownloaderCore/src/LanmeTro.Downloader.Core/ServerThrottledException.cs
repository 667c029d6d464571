/*
 * An HTTP request failure that carries the server's status code and an optional wait before
 * retrying.
 */
using System;
using System.Net;
using System.Net.Http;

namespace LanmeTro.Downloader.Core;

public sealed class ServerThrottledException : HttpRequestException
{
    public ServerThrottledException(HttpStatusCode statusCode, TimeSpan? retryAfterDelay, string message)
        : base(message, null, statusCode) => RetryAfterDelay = retryAfterDelay;

    /// <summary>
    /// Null when the constructor received no delay.
    /// </summary>
    public TimeSpan? RetryAfterDelay { get; }
}
