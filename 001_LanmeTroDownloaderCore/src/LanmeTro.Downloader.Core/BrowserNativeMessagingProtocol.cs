using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Request envelope exchanged between browser-addons and the native host. This is
/// sent as a length-prefixed UTF-8 JSON frame.
/// </summary>
public sealed record BrowserNativeMessage
{
    /// <summary>Message type; defaults to "download".</summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = "download";

    /// <summary>Single URL target.</summary>
    [JsonPropertyName("url")]
    public string? Url { get; init; }

    /// <summary>Referer header value (e.g. the originating page URL).</summary>
    [JsonPropertyName("referer")]
    public string? Referer { get; init; }

    /// <summary>User-Agent header value for HTTP requests.</summary>
    [JsonPropertyName("userAgent")]
    public string? UserAgent { get; init; }

    /// <summary>Suggested filename override.</summary>
    [JsonPropertyName("fileName")]
    public string? FileName { get; init; }

    /// <summary>Human-readable description for the download entry.</summary>
    [JsonPropertyName("description")]
    public string? Description { get; init; }

    /// <summary>If true, the download is queued but not started immediately.</summary>
    [JsonPropertyName("queueOnly")]
    public bool QueueOnly { get; init; }

    /// <summary>Multiple URLs for batch download.</summary>
    [JsonPropertyName("urls")]
    public IReadOnlyList<string>? Urls { get; init; }
}

/// <summary>
/// Response envelope returned by the native host to the browser addon.
/// </summary>
/// <param name="Ok">Whether the operation succeeded.</param>
/// <param name="Message">Human-readable status or error message.</param>
/// <param name="Version">Native host version string.</param>
public sealed record BrowserNativeResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("message")] string? Message,
    [property: JsonPropertyName("version")] string? Version = "1.0.0");

/// <summary>
/// Utility class providing bounded I/O protocol methods for serializing and deserializing
/// native messages over the <c>stdin</c>/<c>stdout</c> streams used by WebExtension native host integrations.
/// </summary>
public static class BrowserNativeMessagingProtocol
{
    /// <summary>
    /// Safety ceiling to protect against memory exhaustion/out-of-memory attacks.
    /// </summary>
    public const int MaxMessageBytes = 1024 * 1024;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Asynchronously reads a single length-prefixed (4-byte integer) JSON message from the
    /// provided <see cref="Stream"/> (e.g. process <c>stdin</c>).
    /// </summary>
    /// <param name="input">The input stream containing the framed message.</param>
    /// <param name="cancellationToken">Cancellation token to abort the operation.</param>
    /// <returns>A task returning the decoded <see cref="BrowserNativeMessage"/>, or <c>null</c> if EOF is reached before a prefix is read.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="input"/> is <c>null</c>.</exception>
    /// <exception cref="EndOfStreamException">The stream ends before the 4-byte header or full payload can be read.</exception>
    /// <exception cref="InvalidDataException">The length prefix declares a size ≤ 0 or exceeds <see cref="MaxMessageBytes"/>.</exception>
    public static async Task<BrowserNativeMessage?> ReadFramedAsync(
        Stream input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        var lengthBytes = new byte[4];
        var headerRead = await ReadExactOrEofAsync(input, lengthBytes, cancellationToken).ConfigureAwait(false);

        if (headerRead == 0)
        {
            return null;
        }

        if (headerRead < 4)
        {
            throw new EndOfStreamException("Incomplete 4-byte native messaging length prefix.")
                .WithErrorCode(DownloadErrorCode.NativeMessagingHeaderInvalid);
        }

        var length = BitConverter.ToInt32(lengthBytes, 0);
        if (length <= 0 || length > MaxMessageBytes)
        {
            throw new InvalidDataException(
                    $"Native messaging frame length {length} is outside allowed bounds (1..{MaxMessageBytes}).")
                .WithErrorCode(DownloadErrorCode.NativeMessagingFrameTooLarge);
        }

        var payload = new byte[length];
        var payloadRead = await ReadExactOrEofAsync(input, payload, cancellationToken).ConfigureAwait(false);

        if (payloadRead < length)
        {
            throw new EndOfStreamException("Unexpected end of stream while reading native messaging JSON payload.")
                .WithErrorCode(DownloadErrorCode.NativeMessagingHeaderInvalid);
        }

        return JsonSerializer.Deserialize<BrowserNativeMessage>(payload, JsonOptions);
    }

    /// <summary>
    /// Serializes and transmits a request message frame to the supplied <see cref="Stream"/>.
    /// </summary>
    /// <param name="output">The target output stream (typically process <c>stdout</c>).</param>
    /// <param name="message">The message envelope to write.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task that completes when the frame is written and flushed.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="output"/> or <paramref name="message"/> is <c>null</c>.</exception>
    public static async Task WriteFramedAsync(
        Stream output,
        BrowserNativeMessage message,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(message);

        var payload = JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions);
        var lengthBytes = BitConverter.GetBytes(payload.Length);

        await output.WriteAsync(lengthBytes, cancellationToken).ConfigureAwait(false);
        await output.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Serializes and transmits a response envelope frame to the supplied <see cref="Stream"/>.
    /// </summary>
    /// <param name="output">The target output stream (typically process <c>stdout</c>).</param>
    /// <param name="response">The response envelope to write.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task that completes when the frame is written and flushed.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="output"/> or <paramref name="response"/> is <c>null</c>.</exception>
    public static async Task WriteFramedAsync(
        Stream output,
        BrowserNativeResponse response,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(response);

        var payload = JsonSerializer.SerializeToUtf8Bytes(response, JsonOptions);
        var lengthBytes = BitConverter.GetBytes(payload.Length);

        await output.WriteAsync(lengthBytes, cancellationToken).ConfigureAwait(false);
        await output.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Serializes a <see cref="BrowserNativeMessage"/> to a JSON string <b>without</b>
    /// the 4-byte length prefix.
    /// </summary>
    public static string SerializeMessage(BrowserNativeMessage message) =>
        JsonSerializer.Serialize(message, JsonOptions);

    /// <summary>
    /// Deserializes a <see cref="BrowserNativeMessage"/> from a JSON string <b>without</b>
    /// the 4-byte length prefix.
    /// </summary>
    public static BrowserNativeMessage? DeserializeMessage(string json) =>
        JsonSerializer.Deserialize<BrowserNativeMessage>(json, JsonOptions);

    private static async Task<int> ReadExactOrEofAsync(
        Stream stream,
        byte[] buffer,
        CancellationToken ct)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(offset, buffer.Length - offset), ct).ConfigureAwait(false);
            if (read == 0)
            {
                return offset;
            }

            offset += read;
        }

        return offset;
    }
}
