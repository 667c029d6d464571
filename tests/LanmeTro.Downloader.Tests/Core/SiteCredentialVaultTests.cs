using System.Text;
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public sealed class SiteCredentialVaultTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lanmetro-vault-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task Saved_credentials_authorize_their_host_under_the_master_password_only()
    {
        var path = Path.Combine(_folder, "vault.json");
        var vault = new SiteCredentialVault(path, "master-pass");
        await vault.SaveCredentialAsync(" Files.Example.com ", " alice ", "s3cret");
        await vault.SaveCredentialAsync("api.example.org", "Bearer", "tok");

        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:s3cret")),
            await vault.TryGetAuthorizationHeaderAsync(new Uri("https://cdn.files.example.com/a.zip")));
        Assert.Equal("Bearer tok", await vault.TryGetAuthorizationHeaderAsync(new Uri("https://api.example.org/v1")));
        Assert.Null(await vault.FindCredentialForUriAsync(new Uri("https://notfiles.example.com/")));
        Assert.DoesNotContain("s3cret", File.ReadAllText(path));

        var wrong = new SiteCredentialVault(path, "guess");
        Assert.False(await wrong.VerifyPasswordAsync());
        Assert.Null(await wrong.TryGetAuthorizationHeaderAsync(new Uri("https://files.example.com/")));
    }

    [Fact]
    public async Task A_plaintext_vault_is_encrypted_when_first_read()
    {
        var path = Path.Combine(_folder, "vault.json");
        File.WriteAllText(path, """[{"HostPattern":"Old.Example","Username":"bob","Password":"plain-pw"}]""");

        var entry = await new SiteCredentialVault(path, "master-pass").FindCredentialForUriAsync(new Uri("https://old.example/"));

        Assert.Equal(new SiteCredentialEntry("old.example", "bob", "plain-pw"), entry);
        Assert.DoesNotContain("plain-pw", File.ReadAllText(path));
    }
}
