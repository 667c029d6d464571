using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.Data;

namespace LanmeTro.Downloader.Tests.Core;

public class DiagnosticLogRedactorTests
{
    [Fact]
    public void BuildDiagnosticReport_hides_the_secrets_of_settings_items_and_notes()
    {
        var settings = new DownloaderSettings { ProxyAddress = "http://proxyuser:proxypw@proxy.example:8080" };
        var item = new DownloadItemEntity
        {
            Url = "https://bob:hunter2@files.example/a.zip?token=abc123&part=1",
            SavePath = "/downloads/a.zip",
            TempFolder = "/tmp/a",
            ErrorMessage = "401 with Authorization: Bearer eyJhbGciOi"
        };

        var report = DiagnosticLogRedactor.BuildDiagnosticReport(settings, [item], "Cookie: session=42");

        Assert.Contains("Url=https://***:***@files.example/a.zip?token=[REDACTED]&part=1", report);
        Assert.Contains("File=a.zip", report);
        Assert.Contains("Proxy Active  : True (http://***:***@proxy.example:8080)", report);
        Assert.Contains("LastError: 401 with Authorization: Bearer [REDACTED]", report);
        Assert.Contains("Cookie: [REDACTED]", report);
        Assert.All(new[] { "hunter2", "abc123", "proxypw", "eyJhbGciOi", "session=42" }, secret => Assert.DoesNotContain(secret, report));
    }

    [Theory]
    [InlineData("https://api.example/?apikey=k1&keyboard=2&sig=s", "https://api.example/?apikey=[REDACTED]&keyboard=2&sig=[REDACTED]")]
    [InlineData("Proxy-Authorization: Basic dXNlcjpwdw==\nSet-Cookie: id=1", "Proxy-Authorization: Basic [REDACTED]\nSet-Cookie: [REDACTED]")]
    [InlineData("{\"Password\": \"p\", \"CipherBase64\":\"c\", \"user\": \"u\"}", "{\"Password\": \"[REDACTED]\", \"CipherBase64\":\"[REDACTED]\", \"user\": \"u\"}")]
    [InlineData(null, "")]
    public void RedactSecrets_masks_credentials_tokens_and_headers(string? raw, string expected) =>
        Assert.Equal(expected, DiagnosticLogRedactor.RedactSecrets(raw));
}
