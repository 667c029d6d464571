/*
 * Creates RSA key pairs, signs update manifests with RSA over SHA-256 using PKCS#1 v1.5 padding,
 * and checks those signatures before an update check trusts a manifest. The SignedUpdateManifest
 * overloads copy their fields into an UpdateManifest and hand off to the UpdateManifest overloads,
 * so both record types share one signing path. The update check downloads manifest JSON,
 * deserializes it case-insensitively and verifies it against the caller's public key. Only after
 * that does it compare versions. Signing and verifying both depend on BuildCanonicalPayload, so
 * changing that method invalidates every existing signature.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LanmeTro.Downloader.Core;

/// <summary>Signs and verifies update manifests.</summary>
public static class SignedUpdateVerifier
{
    /// <summary>
    /// Returns a new 2048-bit key as PEM text: the SubjectPublicKeyInfo public key for verifiers
    /// and the PKCS#8 private key for the signer.
    /// </summary>
    public static (string PublicKeyPem, string PrivateKeyPem) GenerateKeyPair()
    {
        using var rsa = RSA.Create(2048);
        return (rsa.ExportSubjectPublicKeyInfoPem(), rsa.ExportPkcs8PrivateKeyPem());
    }

    public static SignedUpdateManifest SignManifest(SignedUpdateManifest manifest, string privateKeyPem)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var unsigned = new UpdateManifest(
            manifest.Version,
            manifest.DownloadUrl,
            manifest.Sha256Hex,
            manifest.PublishedAtUtc,
            manifest.SignatureBase64);
        var signed = SignManifest(unsigned, privateKeyPem);
        // Every other field of the original record is kept and only the signature is replaced; a
        // null signature becomes an empty string.
        return manifest with { SignatureBase64 = signed.SignatureBase64 ?? string.Empty };
    }

    public static bool VerifyManifest(SignedUpdateManifest manifest, string publicKeyPem)
    {
        if (manifest is null)
        {
            return false;
        }

        return VerifyManifest(
            new UpdateManifest(
                manifest.Version,
                manifest.DownloadUrl,
                manifest.Sha256Hex,
                manifest.PublishedAtUtc,
                manifest.SignatureBase64),
            publicKeyPem);
    }

    public static UpdateManifest SignManifest(UpdateManifest manifest, string privateKeyPem)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentException.ThrowIfNullOrWhiteSpace(privateKeyPem);

        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);
        var payload = BuildCanonicalPayload(manifest);
        // VerifyManifest must use this same hash and padding, or correctly signed manifests will
        // fail to verify.
        var signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return manifest with { SignatureBase64 = Convert.ToBase64String(signature) };
    }

    public static bool VerifyManifest(UpdateManifest manifest, string publicKeyPem)
    {
        // An unsigned manifest or a missing key returns false instead of throwing.
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.SignatureBase64) || string.IsNullOrWhiteSpace(publicKeyPem))
        {
            return false;
        }

        // The URL is checked before any cryptography, so a correctly signed manifest whose URL
        // SecurityValidator rejects still returns false.
        if (!SecurityValidator.IsSafeHttpUri(manifest.DownloadUrl, out _))
        {
            return false;
        }

        try
        {
            var signature = Convert.FromBase64String(manifest.SignatureBase64);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            var payload = BuildCanonicalPayload(manifest);
            return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            // Malformed Base64, an unreadable PEM or a cryptographic error all count as a failed
            // verification.
            return false;
        }
    }

    public static async Task<OptInUpdateCheckResult> CheckForSignedUpdateOptInAsync(
        Uri manifestUri,
        string trustedPublicKeyPem,
        string currentVersion,
        HttpClient? httpClient = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifestUri);
        if (!SecurityValidator.IsSafeHttpUri(manifestUri.AbsoluteUri, out var safeManifestUri))
        {
            return new OptInUpdateCheckResult(false, false, null, "Invalid update manifest URL.");
        }

        var client = httpClient ?? DnsOverHttpsResolver.CreateHttp3WithFallbackClient(TimeSpan.FromSeconds(15), null);
        // Only a client created here is disposed in the finally block; a client passed in by the
        // caller is left for the caller to manage.
        var ownsClient = httpClient is null;
        // Network and JSON errors are not caught here and reach the caller.
        try
        {
            var manifestJson = await client.GetStringAsync(safeManifestUri, cancellationToken).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestJson, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });

            if (manifest is null || !VerifyManifest(manifest, trustedPublicKeyPem))
            {
                return new OptInUpdateCheckResult(false, false, null, "فشل التحقق من التوقيع الرقمي لبيان التحديث. / Update manifest signature verification failed.");
            }

            // Both strings must parse with Version.TryParse, which compares parts as numbers:
            // "1.2.10" against "1.2.9" is newer. If either string fails to parse, the result is
            // false rather than an error.
            var available = Version.TryParse(manifest.Version, out var remote)
                && Version.TryParse(currentVersion, out var current)
                && remote > current;

            // The first value is true whenever the signature was verified, even when no newer
            // version exists.
            return new OptInUpdateCheckResult(
                true,
                available,
                manifest,
                available ? $"يتوفر إصدار جديد موقّع رقمياً ({manifest.Version})." : "النسخة الحالية محدّثة.");
        }
        finally
        {
            if (ownsClient)
            {
                client.Dispose();
            }
        }
    }

    /// <summary>
    /// Fields are trimmed and the hash is lowercased, so " 1.0 " with hash "AB" gives the payload
    /// "1.0|url|ab|notes". The signature is not part of the payload, so adding a signature does not
    /// change what gets verified.
    /// </summary>
    private static byte[] BuildCanonicalPayload(UpdateManifest m) =>
        Encoding.UTF8.GetBytes($"{m.Version.Trim()}|{m.DownloadUrl.Trim()}|{m.Sha256Hex.Trim().ToLowerInvariant()}|{m.ReleaseNotes.Trim()}");
}
