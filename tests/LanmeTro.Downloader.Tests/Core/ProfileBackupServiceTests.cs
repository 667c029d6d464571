using System.IO.Compression;
using System.Security.Cryptography;
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public sealed class ProfileBackupServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lanmetro-backup-").FullName;
    private readonly DownloaderSettings _settings = new() { ProxyAddress = "http://proxy.example:8080", ProxyUsername = "bob", DefaultConnections = 12 };
    private static readonly Ef2TransferItem[] Transfers = [new("https://files.example/a.zip", "https://files.example/", null, "first")];

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task Export_then_import_restores_settings_categories_and_transfers()
    {
        var path = Path.Combine(_folder, "sub", "profile.asfarbackup");
        await ProfileBackupService.ExportBackupAsync(path, _settings, ["Video", "video", "Music"], Transfers);

        var bundle = await ProfileBackupService.ImportBackupAsync(path);

        Assert.Equal((12, "http://proxy.example:8080", (string?)null), (bundle.Settings.DefaultConnections, bundle.Settings.ProxyAddress, bundle.Settings.ProxyUsername));
        Assert.Equal(["Video", "Music"], bundle.Categories);
        Assert.Equal(Transfers, bundle.Transfers);
        Assert.Null(bundle.EncryptedCredentialsBase64);
        Assert.Empty(ProfileBackupService.DecryptBundledCredentials(bundle, ""));
    }

    [Fact]
    public async Task Credentials_travel_encrypted_under_the_backup_password()
    {
        var path = Path.Combine(_folder, "profile.asfarbackup");
        SiteCredentialEntry[] credentials = [new("files.example", "alice", "s3cret")];
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => ProfileBackupService.ExportBackupAsync(path, _settings, [], [], true));
        Assert.Equal(DownloadErrorCode.CredentialVaultPasswordRequired, missing.GetErrorCode());

        await ProfileBackupService.ExportBackupAsync(path, _settings, [], [], true, "backup-pw", credentials);
        var bundle = await ProfileBackupService.ImportBackupAsync(path);

        Assert.Equal("bob", bundle.Settings.ProxyUsername);
        Assert.Equal(credentials, ProfileBackupService.DecryptBundledCredentials(bundle, "backup-pw"));
        Assert.ThrowsAny<CryptographicException>(() => ProfileBackupService.DecryptBundledCredentials(bundle, "wrong-pw"));
        Assert.Equal(DownloadErrorCode.CredentialVaultPasswordRequired,
            Assert.Throws<InvalidOperationException>(() => ProfileBackupService.DecryptBundledCredentials(bundle, " ")).GetErrorCode());
    }

    [Fact]
    public async Task Exports_without_credentials_leave_out_the_proxy_password()
    {
        var settings = _settings with { ProxyAddress = "http://bob:pw123@proxy.example:8080" };
        var path = Path.Combine(_folder, "profile.asfarbackup");
        await ProfileBackupService.ExportBackupAsync(path, settings, [], []);
        Assert.Equal("http://proxy.example:8080/", (await ProfileBackupService.ImportBackupAsync(path)).Settings.ProxyAddress);

        var data = Path.Combine(_folder, "data");
        await new SettingsService(Path.Combine(data, "settings.json")).SaveAsync(settings);
        var zip = Path.Combine(_folder, "data.zip");
        Assert.Equal(1, await ProfileBackupService.ExportDataDirectoryBackupAsync(data, zip));
        using var archive = ZipFile.OpenRead(zip);
        using var reader = new StreamReader(archive.GetEntry("settings.json")!.Open());
        Assert.DoesNotContain("pw123", reader.ReadToEnd());
    }
}
