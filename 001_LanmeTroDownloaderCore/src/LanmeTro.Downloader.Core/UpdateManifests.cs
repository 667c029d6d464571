/*
 * Immutable records for update checks: a signed manifest, an update manifest with release notes,
 * and the result of an opt-in check, whose verified manifest may be null.
 */
namespace LanmeTro.Downloader.Core;

public sealed record SignedUpdateManifest(
    string Version,
    string DownloadUrl,
    string Sha256Hex,
    string PublishedAtUtc,
    string SignatureBase64 = "");

public sealed record UpdateManifest(
    string Version,
    string DownloadUrl,
    string Sha256Hex,
    string ReleaseNotes,
    string? SignatureBase64 = null);

public sealed record OptInUpdateCheckResult(
    bool IsSignatureValid,
    bool IsUpdateAvailable,
    UpdateManifest? VerifiedManifest,
    string StatusMessage);
