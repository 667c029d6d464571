using System;
using System.Net.Http;

namespace LanmeTro.Downloader.Core;

public sealed class ServerThrottledException : HttpRequestException
{
    public TimeSpan? RetryAfterDelay { get; }
}
