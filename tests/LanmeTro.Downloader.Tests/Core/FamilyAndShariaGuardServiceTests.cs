using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public class FamilyAndShariaGuardServiceTests
{
    private const string DefaultWindows = "04:45-05:15, 12:00-12:30, 15:15-15:45, 18:00-18:30, 19:30-20:00";

    [Theory]
    [InlineData(DefaultWindows, "04:45", true)]
    [InlineData(DefaultWindows, "05:15", false)]
    [InlineData("23:50-00:10", "00:05", true)]
    [InlineData("23:50-00:10", "23:40", false)]
    [InlineData("soon, 25:00-26:00", "12:10", false)]
    public void Prayer_quiet_window_covers_listed_times(string text, string time, bool expected)
    {
        var now = new DateTimeOffset(new DateTime(2026, 3, 2) + TimeSpan.Parse(time), TimeSpan.FromHours(3));
        Assert.Equal(expected, FamilyAndShariaGuardService.IsWithinPrayerQuietWindow(text, now));
    }

    [Fact]
    public void Parental_pin_is_hashed_and_checked()
    {
        var hash = FamilyAndShariaGuardService.HashParentalPin("4711");
        Assert.DoesNotContain("4711", hash);
        Assert.True(FamilyAndShariaGuardService.VerifyParentalPin("4711", hash));
        Assert.False(FamilyAndShariaGuardService.VerifyParentalPin("4712", hash));
        Assert.False(FamilyAndShariaGuardService.VerifyParentalPin("4711", "not a hash"));
    }

    [Fact]
    public async Task Completion_webhook_is_posted_with_authorization()
    {
        string? method = null, authorization = null, body = null;
        using var server = new TestHttpServer(context =>
        {
            (method, authorization) = (context.Request.HttpMethod, context.Request.Headers["Authorization"]);
            body = new StreamReader(context.Request.InputStream).ReadToEnd();
            context.Response.StatusCode = 204;
        });

        Assert.True(await FamilyAndShariaGuardService.SendCompletionWebhookAsync(
            server.Url("hook/").AbsoluteUri, "Bearer t0k", "file.zip", "/nowhere/file.zip", "https://files.example/file.zip", "1.5 MB"));
        Assert.Equal(("POST", "Bearer t0k"), (method, authorization));
        Assert.Contains("\"fileName\":\"file.zip\"", body);
        Assert.Contains("\"sourceUrl\":\"https://files.example/file.zip\"", body);
        Assert.Contains("\"sizeText\":\"1.5 MB\"", body);
    }

    [Fact]
    public async Task Sidecar_check_takes_a_server_past_the_timeout_as_no_sidecar()
    {
        using var server = new TestHttpServer(_ => Thread.Sleep(TimeSpan.FromSeconds(12)));
        var file = server.Url("files/a.zip");

        Assert.Equal((false, false, file.AbsoluteUri + ".sha256"), await FamilyAndShariaGuardService.TryAutoVerifySidecarChecksumAsync(file, "/nowhere/a.zip"));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => FamilyAndShariaGuardService.TryAutoVerifySidecarChecksumAsync(file, "/nowhere/a.zip", new CancellationToken(true)));
    }
}
