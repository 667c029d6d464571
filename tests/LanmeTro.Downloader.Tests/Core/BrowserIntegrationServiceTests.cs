using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public sealed class BrowserIntegrationServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lanmetro-browser-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void RegisterAllBrowsers_writes_the_chromium_and_firefox_manifests()
    {
        var host = Path.Combine(_folder, "LanmeTro.Downloader.BrowserHost.exe");
        File.WriteAllText(host, "");
        var extraId = new string('b', 32);

        var result = BrowserIntegrationService.RegisterAllBrowsers(host, _folder, false, [extraId.ToUpperInvariant(), "short", new string('z', 32)]);

        Assert.True(result.Success, result.ErrorMessage);
        using var chromium = JsonDocument.Parse(File.ReadAllText(result.ChromiumManifestPath));
        using var firefox = JsonDocument.Parse(File.ReadAllText(result.FirefoxManifestPath));
        Assert.Equal((BrowserIntegrationService.NativeHostName, host, "stdio"),
            (chromium.RootElement.GetProperty("name").GetString(), chromium.RootElement.GetProperty("path").GetString(), chromium.RootElement.GetProperty("type").GetString()));
        Assert.Equal([$"chrome-extension://{BrowserIntegrationService.ChromiumExtensionId}/", $"chrome-extension://{extraId}/"],
            chromium.RootElement.GetProperty("allowed_origins").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(["extension@fenlevex.net"], firefox.RootElement.GetProperty("allowed_extensions").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal("BrowserHost executable not found.", BrowserIntegrationService.RegisterAllBrowsers(Path.Combine(_folder, "missing.exe"), _folder).ErrorMessage);
    }

    [Fact]
    public void The_handshake_heartbeat_is_read_back_from_the_folder()
    {
        Assert.Null(BrowserIntegrationService.ReadHandshakeStatus(_folder));

        BrowserIntegrationService.RecordHandshakeHeartbeat(null, " ", _folder);
        Assert.Equal(("Browser Extension", "ping"), (BrowserIntegrationService.ReadHandshakeStatus(_folder)!.UserAgent, BrowserIntegrationService.ReadHandshakeStatus(_folder)!.MessageType));

        File.WriteAllText(Path.Combine(_folder, "handshake-status.json"), "{broken");
        Assert.Null(BrowserIntegrationService.ReadHandshakeStatus(_folder));
    }

    [Fact]
    public async Task Native_messages_round_trip_through_length_prefixed_frames()
    {
        var message = new BrowserNativeMessage { Url = "https://files.example/a.zip", UserAgent = "Chrome", QueueOnly = true, Urls = ["https://files.example/b.zip"] };
        using var stream = new MemoryStream();
        await BrowserNativeMessagingProtocol.WriteFramedAsync(stream, message);
        await BrowserNativeMessagingProtocol.WriteFramedAsync(stream, new BrowserNativeMessage { Type = "ping" });
        var bytes = stream.ToArray();
        var length = BinaryPrimitives.ReadInt32LittleEndian(bytes);

        Assert.Equal("""{"type":"download","url":"https://files.example/a.zip","userAgent":"Chrome","queueOnly":true,"urls":["https://files.example/b.zip"]}""",
            Encoding.UTF8.GetString(bytes, 4, length));
        stream.Position = 0;
        var read = await BrowserNativeMessagingProtocol.ReadFramedAsync(stream);
        Assert.Equal((message.Url, message.UserAgent, true, "https://files.example/b.zip"), (read!.Url, read.UserAgent, read.QueueOnly, read.Urls!.Single()));
        Assert.Equal("ping", (await BrowserNativeMessagingProtocol.ReadFramedAsync(stream))!.Type);
        Assert.Null(await BrowserNativeMessagingProtocol.ReadFramedAsync(stream));

        using var response = new MemoryStream();
        await BrowserNativeMessagingProtocol.WriteFramedAsync(response, new BrowserNativeResponse(true, "Ready"));
        Assert.Equal("""{"ok":true,"message":"Ready","version":"1.0.0"}""", Encoding.UTF8.GetString(response.ToArray()[4..]));
        Assert.Equal("ping", BrowserNativeMessagingProtocol.DeserializeMessage("""{"TYPE":"ping"}""")!.Type);
    }

    [Theory]
    [InlineData("0100", DownloadErrorCode.NativeMessagingHeaderInvalid)]
    [InlineData("00000000", DownloadErrorCode.NativeMessagingFrameTooLarge)]
    [InlineData("0A0000007B7D", DownloadErrorCode.NativeMessagingHeaderInvalid)]
    public async Task A_bad_frame_is_refused_with_its_error_code(string hex, DownloadErrorCode code)
    {
        using var stream = new MemoryStream(Convert.FromHexString(hex));

        var error = await Assert.ThrowsAnyAsync<SystemException>(() => BrowserNativeMessagingProtocol.ReadFramedAsync(stream));

        Assert.Equal(code, error.GetErrorCode());
    }
}
