using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.Versioning;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Credentials for a site host. The password never appears in <see cref="ToString"/>.
/// </summary>
public sealed record SiteCredentialEntry(
    string HostPattern,
    string Username,
    string Password)
{
    /// <summary>
    /// Keeps the password out of logs and debug output.
    /// </summary>
    public override string ToString() =>
        $"SiteCredentialEntry(Host={HostPattern}, User={Username}, Password=***REDACTED***)";
}

internal sealed record VaultDiskFile(
    string Mode,
    string SaltBase64,
    List<VaultDiskEntry> Entries);

/// <summary>
/// Each entry has its own nonce and tag, while host and username are stored unencrypted.
/// </summary>
internal sealed record VaultDiskEntry(
    string HostPattern,
    string Username,
    string NonceBase64,
    string CipherBase64,
    string TagBase64);
