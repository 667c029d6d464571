// <summary>
// Service that posts the n8n webhook automatically after each successful download.
// </summary>

using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Data packet holding all the technical details of a successfully downloaded file.
/// </summary>
/// <param name="EventType">Event type (e.g. Completion).</param>
/// <param name="Application">Name of the application.</param>
/// <param name="Version">Version of the application.</param>
/// <param name="FileName">Final name of the file on disk.</param>
/// <param name="SavePath">Full path where the file was saved.</param>
/// <param name="SizeBytes">Final file size in bytes.</param>
/// <param name="Category">Category of the download.</param>
/// <param name="Sha256Hex">SHA-256 hash of the file.</param>
/// <param name="CompletedAtUtc">Time the download finished, in UTC.</param>
/// <param name="SourceUrl">Source address of the download.</param>
/// <param name="SizeText">File size in readable form (e.g. 1.5 MB).</param>
public sealed record WebhookCompletionPayload(
    string EventType,
    string Application,
    string Version,
    string FileName,
    string SavePath,
    long SizeBytes,
    string Category,
    string? Sha256Hex,
    DateTimeOffset CompletedAtUtc,
    string? SourceUrl = null,
    string? SizeText = null);

/// <summary>
/// Posts the n8n webhook.
/// </summary>
public static class WebhookNotificationService
{
    // Shared client with a 10-second timeout.
    private static readonly HttpClient SharedClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    /// <summary>
    /// Posts the download-completion webhook safely, as JSON, to n8n (or another chosen server).
    /// </summary>
    /// <param name="webhookUrl">Safe HTTP/HTTPS address of the webhook.</param>
    /// <param name="payload">Data and details of the successfully downloaded file.</param>
    /// <param name="customClient">Dedicated HTTP client (optional).</param>
    /// <param name="cancellationToken">Token that cancels the send.</param>
    /// <returns>Whether the send succeeded (a 2xx status).</returns>
    public static async Task<bool> SendCompletionWebhookAsync(
        string webhookUrl,
        WebhookCompletionPayload payload,
        HttpClient? customClient = null,
        CancellationToken cancellationToken = default)
    {
        // An unsafe or malformed address gives false without throwing, and nothing is sent.
        if (!SecurityValidator.IsSafeHttpUri(webhookUrl, out Uri? safeUri))
        {
            return false;
        }

        // A caller-supplied client keeps its own timeout and settings; the 10-second limit applies
        // only to the shared client.
        HttpClient client = customClient ?? SharedClient;

        // Property names go out in camelCase, e.g. "sizeBytes" and "sha256Hex". Null optional
        // fields are still written, as JSON null.
        string jsonString = System.Text.Json.JsonSerializer.Serialize(payload, new System.Text.Json.JsonSerializerOptions
        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
        });
        using var content = new StringContent(jsonString, System.Text.Encoding.UTF8, "application/json");

        try
        {
            using var response = await client.PostAsync(safeUri, content, cancellationToken).ConfigureAwait(false);
            // A non-2xx status gives false rather than an exception, and the response body is not
            // read.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // Reached on network errors and on the client timeout, which surfaces as a
            // cancellation while the caller's token is still unset. A cancellation the caller
            // requested is rethrown, and other exception types also propagate.
            return false;
        }
    }
}
