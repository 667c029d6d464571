/*
 * Tests the completion webhook sender against a local TestHttpServer whose handler records the
 * request method, content type and body and answers with a chosen status. The result must track
 * that status, and the body must be camel-case JSON of the payload. A second case checks that an
 * ftp address is refused.
 */
using System.Text.Json;
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public class WebhookNotificationServiceTests
{
    private static readonly WebhookCompletionPayload Payload = new(
        "Completion", "LanmeTro Downloader", "1.0.0", "a.zip", "/dl/a.zip", 123, "Compressed", "ab12", new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero));

    [Theory]
    [InlineData(204, true)]
    [InlineData(500, false)]
    public async Task SendCompletionWebhookAsync_posts_the_payload_as_camel_case_json(int status, bool delivered)
    {
        // These are filled by the server callback and read only after the awaited send has
        // returned.
        string? method = null, type = null, body = null;
        using var server = new TestHttpServer(c =>
        {
            (method, type, body) = (c.Request.HttpMethod, c.Request.ContentType, new StreamReader(c.Request.InputStream).ReadToEnd());
            TestHttpServer.Send(c, "", status);
        });

        // A 204 reply must give true and a 500 reply false, while the request is still checked the
        // same way.
        Assert.Equal(delivered, await WebhookNotificationService.SendCompletionWebhookAsync(server.Url("hook").AbsoluteUri, Payload));

        Assert.Equal(("POST", "application/json; charset=utf-8"), (method, type));
        using var json = JsonDocument.Parse(body!);
        // sizeBytes is read as Int64, so the expected value is written as 123L for the tuple
        // comparison.
        Assert.Equal(("Completion", "a.zip", 123L, "ab12"), (json.RootElement.GetProperty("eventType").GetString(),
            json.RootElement.GetProperty("fileName").GetString(), json.RootElement.GetProperty("sizeBytes").GetInt64(), json.RootElement.GetProperty("sha256Hex").GetString()));
    }

    [Theory]
    [InlineData("ftp://hooks.example/x")]
    public async Task SendCompletionWebhookAsync_does_not_send_to_an_unsafe_address(string url) =>
        Assert.False(await WebhookNotificationService.SendCompletionWebhookAsync(url, Payload));
}
