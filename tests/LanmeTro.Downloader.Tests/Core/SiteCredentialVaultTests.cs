/*
 * Exercises SiteCredentialVault, which stores per-host credentials in a file readable only with
 * the master password and turns them into Authorization headers. The tests cover host matching,
 * wrong passwords, upgrading a plaintext file on first read, and refusing to overwrite a file that
 * no longer parses.
 */
using System.Text;
using System.Text.Json;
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
        // The host and username carry padding and capitals on purpose; the lookups below expect
        // them trimmed and matched case-insensitively.
        await vault.SaveCredentialAsync(" Files.Example.com ", " alice ", "s3cret");
        await vault.SaveCredentialAsync("api.example.org", "Bearer", "tok");

        // The files.example.com entry also serves its subdomain cdn.files.example.com and yields
        // Basic auth built from base64 of "alice:s3cret".
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:s3cret")),
            await vault.TryGetAuthorizationHeaderAsync(new Uri("https://cdn.files.example.com/a.zip")));
        // A username of "Bearer" makes the password a bearer token instead of Basic credentials.
        Assert.Equal("Bearer tok", await vault.TryGetAuthorizationHeaderAsync(new Uri("https://api.example.org/v1")));
        // notfiles.example.com ends with the same characters but is not a subdomain, so it must
        // not match.
        Assert.Null(await vault.FindCredentialForUriAsync(new Uri("https://notfiles.example.com/")));
        Assert.DoesNotContain("s3cret", File.ReadAllText(path));

        // This is the same file opened with a different master password, so the stored data cannot
        // be read and no header is produced.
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

        // The host pattern comes back lower-cased, and the rewritten file no longer holds the
        // password in plain text.
        Assert.Equal(new SiteCredentialEntry("old.example", "bob", "plain-pw"), entry);
        Assert.DoesNotContain("plain-pw", File.ReadAllText(path));
    }

    [Fact]
    public async Task A_save_does_not_overwrite_a_vault_file_it_cannot_read()
    {
        var path = Path.Combine(_folder, "vault.json");
        var vault = new SiteCredentialVault(path, "master-pass");
        await vault.SaveCredentialAsync("files.example.com", "alice", "s3cret");
        // Cutting the last ten characters leaves text that no longer parses as JSON.
        var cut = File.ReadAllText(path)[..^10]; // a write that never finished
        File.WriteAllText(path, cut);

        await Assert.ThrowsAnyAsync<JsonException>(() => vault.SaveCredentialAsync("api.example.org", "bob", "pw"));
        // The save must fail without replacing the damaged file, so its contents stay exactly as
        // they were cut.
        Assert.Equal(cut, File.ReadAllText(path));
    }
}
