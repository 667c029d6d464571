/*
 * Signs update manifests with a key pair generated for the test run. It checks that verification
 * accepts only manifests whose signed fields are unchanged and that were signed by the matching
 * key. This is tested both directly and through a manifest fetched from a local HTTP server.
 */
using System.Text.Json;
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public class SignedUpdateVerifierTests
{
    /// <summary>
    /// These are static, so one key pair and one signed manifest serve every test, and the key is
    /// generated once per class.
    /// </summary>
    private static readonly (string Public, string Private) Keys = SignedUpdateVerifier.GenerateKeyPair();
    private static readonly UpdateManifest Signed = SignedUpdateVerifier.SignManifest(
        new UpdateManifest("1.2.0", "https://downloads.example/app-1.2.0.msi", "ABCDEF0123", "Fixes"), Keys.Private);

    [Theory]
    [InlineData("1.0.0", true, true)]
    [InlineData("1.2.0", true, false)]
    [InlineData("tampered", false, false)]
    public async Task CheckForSignedUpdateOptInAsync_trusts_only_a_manifest_signed_by_the_key(string currentVersion, bool valid, bool available)
    {
        // "tampered" is both the marker for this case and the current version passed below. The
        // served manifest keeps its old signature but points at another download URL.
        var served = currentVersion == "tampered" ? Signed with { DownloadUrl = "https://evil.example/app.msi" } : Signed;
        using var server = new TestHttpServer(c => TestHttpServer.Send(c, JsonSerializer.Serialize(served), type: "application/json"));

        var result = await SignedUpdateVerifier.CheckForSignedUpdateOptInAsync(server.Url("manifest.json"), Keys.Public, currentVersion);

        // An equal version, 1.2.0 against 1.2.0, verifies but is not reported as an available
        // update, while the older 1.0.0 is.
        Assert.Equal((valid, available), (result.IsSignatureValid, result.IsUpdateAvailable));
        Assert.Equal(valid ? "1.2.0" : null, result.VerifiedManifest?.Version);
    }

    [Theory]
    [InlineData("none", true)]
    [InlineData("hash-case", true)]
    [InlineData("version", false)]
    [InlineData("hash", false)]
    [InlineData("notes", false)]
    [InlineData("other-key", false)]
    [InlineData("not-http", false)]
    [InlineData("no-signature", false)]
    public void VerifyManifest_fails_on_any_change_to_the_signed_fields(string change, bool valid)
    {
        // hash-case only changes the case and surrounding spaces of the hash and is expected to
        // still verify, so the hash is compared in a normalised form. Every other case alters a
        // signed field, swaps the key or removes the signature.
        var manifest = change switch
        {
            "hash-case" => Signed with { Sha256Hex = " abcdef0123 " },
            "version" => Signed with { Version = "1.2.1" },
            "hash" => Signed with { Sha256Hex = "ABCDEF0124" },
            "notes" => Signed with { ReleaseNotes = "Fixes!" },
            "other-key" => SignedUpdateVerifier.SignManifest(Signed, SignedUpdateVerifier.GenerateKeyPair().PrivateKeyPem),
            "not-http" => SignedUpdateVerifier.SignManifest(Signed with { DownloadUrl = "file:///C:/app.msi" }, Keys.Private),
            "no-signature" => Signed with { SignatureBase64 = null },
            _ => Signed
        };

        Assert.Equal(valid, SignedUpdateVerifier.VerifyManifest(manifest, Keys.Public));
    }

    [Fact]
    public void A_signed_update_manifest_covers_its_publication_date()
    {
        // This is a separate manifest type whose signature also covers its publication time, so
        // changing only that field below must break verification.
        var manifest = SignedUpdateVerifier.SignManifest(new SignedUpdateManifest("2.0.0", "https://downloads.example/app.msi", "aa", "2024-05-06T00:00:00Z"), Keys.Private);

        Assert.True(SignedUpdateVerifier.VerifyManifest(manifest, Keys.Public));
        Assert.False(SignedUpdateVerifier.VerifyManifest(manifest with { PublishedAtUtc = "2024-05-07T00:00:00Z" }, Keys.Public));
    }
}
