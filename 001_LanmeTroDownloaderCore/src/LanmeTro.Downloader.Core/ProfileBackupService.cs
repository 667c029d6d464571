/*
 * Saves and restores user profiles in two backup formats. One is a gzip-compressed JSON bundle of
 * settings, categories and transfers; the other is a zip of the raw data-directory files.
 * Credentials go into either format only when the caller opts in and gives a password, and they
 * are then sealed with AES-GCM under a key derived from that password by PBKDF2. ImportBackupAsync
 * returns the bundle with its credentials still sealed, and DecryptBundledCredentials has to be
 * called afterwards with the same password. EncryptWithPassword and DecryptWithPassword share one
 * blob layout: 16-byte salt, 12-byte nonce, 16-byte tag, then ciphertext.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Portable snapshot of user preferences. When <see cref="EncryptedCredentialsBase64"/> is populated,
/// decrypt using a password known by the backup recipient — never embedded in clear text.
/// </summary>
public sealed record ProfileBackupBundle(
    string FormatVersion,
    DateTimeOffset CreatedAtUtc,
    DownloaderSettings Settings,
    IReadOnlyList<string> Categories,
    IReadOnlyList<Ef2TransferItem> Transfers,
    string? EncryptedCredentialsBase64 = null);

public static class ProfileBackupService
{
    /// <summary>
    /// The iteration count is not stored in the blob, so encryption and decryption must use the
    /// same value; changing it makes existing backups undecryptable.
    /// </summary>
    private const int Pbkdf2Iterations = 600_000;
    /// <summary>
    /// Only these files are copied into the zip export, in this order. vault.json is handled
    /// separately and is only ever added in encrypted form.
    /// </summary>
    private static readonly string[] CoreFiles = ["settings.json", "downloads.db"];
    /// <summary>
    /// Shared by serialization, deserialization and the redacted settings output, so the bundle is
    /// written and read with the same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Writes the bundle as gzip-compressed JSON to the destination, replacing any existing file,
    /// and leaves the file uncompressed-JSON-free of credentials unless includeCredentials is set.
    /// </summary>
    public static async Task ExportBackupAsync(
        string destinationArchivePath,
        DownloaderSettings settings,
        IEnumerable<string> categories,
        IEnumerable<Ef2TransferItem> transfers,
        bool includeCredentials = false,
        string? backupPassword = null,
        IReadOnlyList<SiteCredentialEntry>? credentials = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationArchivePath);
        ArgumentNullException.ThrowIfNull(settings);

        // The password check runs before any work, so an opt-in export without a password fails
        // without creating or truncating the destination.
        if (includeCredentials && string.IsNullOrWhiteSpace(backupPassword))
        {
            throw DownloadException.Create(
                DownloadErrorCode.CredentialVaultPasswordRequired,
                "Exporting credentials inside .asfarbackup requires a user-supplied encryption password.",
                null);
        }

        string? encryptedBlob = null;

        // If credentials are requested but the list is null or empty, no blob is produced; the
        // field stays null and DecryptBundledCredentials later returns an empty list.
        if (includeCredentials && !string.IsNullOrWhiteSpace(backupPassword) && credentials is { Count: > 0 })
        {
            var credJson = JsonSerializer.SerializeToUtf8Bytes(credentials, JsonOptions);
            var encryptedBytes = EncryptWithPassword(credJson, backupPassword!);
            encryptedBlob = Convert.ToBase64String(encryptedBytes);
        }

        DownloaderSettings exportSettings = includeCredentials
            ? settings
            : settings with
            {
                ProxyAddress = WithoutUserInfo(settings.ProxyAddress),
                ProxyUsername = null
            };

        // Categories are deduplicated case-insensitively, and Distinct keeps the first spelling
        // seen, so "Video" and "video" become "Video".
        ProfileBackupBundle bundle = new(
            FormatVersion: "1.0.0",
            CreatedAtUtc: DateTimeOffset.UtcNow,
            Settings: exportSettings,
            Categories: [.. categories.Distinct(StringComparer.OrdinalIgnoreCase)],
            Transfers: [.. transfers],
            EncryptedCredentialsBase64: encryptedBlob);

        // Creates the parent folder first. The null-forgiving operator assumes the destination is
        // not a filesystem root, which has no parent.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationArchivePath))!);
        byte[] jsonPayload = JsonSerializer.SerializeToUtf8Bytes(bundle, JsonOptions);

        // FileMode.Create truncates an existing file. The gzip stream is disposed before the file
        // stream, so the gzip trailer is written before the file closes.
        await using FileStream fileStream = new(destinationArchivePath, FileMode.Create, FileAccess.Write, FileShare.None);
        await using GZipStream gzip = new(fileStream, CompressionLevel.Optimal);

        await gzip.WriteAsync(jsonPayload).ConfigureAwait(false);
    }

    /// <summary>
    /// Decompresses and deserializes a bundle written by ExportBackupAsync. A payload of JSON null
    /// becomes InvalidDataException, and malformed JSON throws from the serializer.
    /// </summary>
    public static async Task<ProfileBackupBundle> ImportBackupAsync(string sourceArchivePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceArchivePath);

        await using FileStream fileStream = new(sourceArchivePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        await using GZipStream gzip = new(fileStream, CompressionMode.Decompress);

        ProfileBackupBundle? decoded =
            await JsonSerializer.DeserializeAsync<ProfileBackupBundle>(gzip, JsonOptions).ConfigureAwait(false);

        return decoded ?? throw new InvalidDataException("Invalid .asfarbackup file.")
            .WithErrorCode(DownloadErrorCode.Unknown);
    }

    public static IReadOnlyList<SiteCredentialEntry> DecryptBundledCredentials(
        ProfileBackupBundle bundle,
        string backupPassword)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        // This check runs before the password check, so bundles without credentials import with no
        // password at all.
        if (string.IsNullOrWhiteSpace(bundle.EncryptedCredentialsBase64))
        {
            return [];
        }

        if (string.IsNullOrWhiteSpace(backupPassword))
        {
            throw DownloadException.Create(
                DownloadErrorCode.CredentialVaultPasswordRequired,
                "A password is required to decrypt credentials from this backup.",
                null);
        }

        // Invalid base64 throws FormatException. A wrong password or altered data makes the GCM
        // tag check in DecryptWithPassword throw, so no plaintext is returned.
        var raw = Convert.FromBase64String(bundle.EncryptedCredentialsBase64);
        var plain = DecryptWithPassword(raw, backupPassword!);
        return JsonSerializer.Deserialize<List<SiteCredentialEntry>>(plain, JsonOptions) ?? [];
    }

    /// <summary>
    /// Zips the raw data-directory files and returns the number of entries written, from 0 to 3.
    /// Missing files are skipped silently.
    /// </summary>
    public static async Task<int> ExportDataDirectoryBackupAsync(
        string dataDirectory,
        string destinationArchivePath,
        bool includeCredentials = false,
        string? backupPassword = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationArchivePath);

        if (includeCredentials && string.IsNullOrWhiteSpace(backupPassword))
        {
            throw DownloadException.Create(
                DownloadErrorCode.CredentialVaultPasswordRequired,
                "Exporting credentials inside .asfarbackup requires a user-supplied encryption password.",
                null);
        }

        // Closes idle pooled SQLite connections so that their open handles do not hold
        // downloads.db while it is copied.
        SqliteConnection.ClearAllPools();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationArchivePath))!);

        // The file is deleted first and then opened with CreateNew below. If something recreates
        // the file in between, CreateNew throws instead of overwriting it.
        if (File.Exists(destinationArchivePath))
        {
            File.Delete(destinationArchivePath);
        }

        // Runs the synchronous zip and file I/O on a pool thread.
        return await Task.Run(() =>
        {
            int filesWritten = 0;

            using FileStream fileStream = new(
                destinationArchivePath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None);

            using ZipArchive archive = new(fileStream, ZipArchiveMode.Create);

            foreach (string fileName in CoreFiles)
            {
                string path = Path.Combine(dataDirectory, fileName);

                if (!File.Exists(path))
                {
                    continue;
                }

                // settings.json is redacted only when credentials are excluded. With credentials
                // it is copied byte-for-byte like downloads.db.
                if (string.Equals(fileName, "settings.json", StringComparison.OrdinalIgnoreCase) &&
                    !includeCredentials)
                {
                    string redactedJson = RedactSecretsFromSettingsJson(File.ReadAllText(path, Encoding.UTF8));
                    using StreamWriter writer = new(
                        archive.CreateEntry(fileName, CompressionLevel.Optimal).Open(),
                        Encoding.UTF8);
                    writer.Write(redactedJson);
                    filesWritten++;
                    continue;
                }

                archive.CreateEntryFromFile(path, fileName, CompressionLevel.Optimal);
                filesWritten++;
            }

            // The vault is sealed with the same salt/nonce/tag blob format as the bundle
            // credentials. If vault.json is absent, no entry is added and the count is unchanged.
            if (includeCredentials && !string.IsNullOrWhiteSpace(backupPassword))
            {
                string vaultPath = Path.Combine(dataDirectory, "vault.json");

                if (File.Exists(vaultPath))
                {
                    var blob = EncryptWithPassword(File.ReadAllBytes(vaultPath), backupPassword!);
                    using var stream = archive.CreateEntry("vault.encrypted.bin", CompressionLevel.Optimal).Open();
                    stream.Write(blob, 0, blob.Length);
                    filesWritten++;
                }
            }

            return filesWritten;
        });
    }

    /// <summary>
    /// Removes ProxyPassword and ProxyUsername and strips user info from ProxyAddress. Property
    /// names are matched case-sensitively. If parsing fails, the root is not an object, or
    /// ProxyAddress is not a string, the text is returned unchanged.
    /// </summary>
    private static string RedactSecretsFromSettingsJson(string rawJson)
    {
        try
        {
            var node = JsonNode.Parse(rawJson) as JsonObject;

            if (node is null)
            {
                return rawJson;
            }

            node.Remove("ProxyPassword");
            node.Remove("ProxyUsername");
            if (node["ProxyAddress"]?.GetValue<string>() is { } proxyAddress)
            {
                node["ProxyAddress"] = WithoutUserInfo(proxyAddress);
            }

            return node.ToJsonString(JsonOptions);
        }
        catch
        {
            return rawJson;
        }
    }

    /// <summary>The proxy address without the user name and password it may carry ("http://user:pw@host:port").</summary>
    private static string? WithoutUserInfo(string? proxyAddress) =>
        Uri.TryCreate(proxyAddress?.Trim(), UriKind.Absolute, out Uri? proxyUri) && proxyUri.UserInfo.Length > 0
            ? proxyUri.GetComponents(UriComponents.AbsoluteUri & ~UriComponents.UserInfo, UriFormat.UriEscaped)
            : proxyAddress;

    /// <summary>
    /// Each call draws a fresh random salt and nonce, so two encryptions under the same password
    /// never share a key and nonce. For example, a 100-byte input gives a 144-byte blob
    /// (16+12+16+100).
    /// </summary>
    private static byte[] EncryptWithPassword(byte[] plainBytes, string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] tag = new byte[16];
        byte[] cipher = new byte[plainBytes.Length];

        byte[] derived = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            salt,
            Pbkdf2Iterations,
            HashAlgorithmName.SHA256,
            32);

        try
        {
            using AesGcm aesGcm = new(derived, tag.Length);
            aesGcm.Encrypt(nonce, plainBytes, cipher, tag);

            byte[] blob = new byte[salt.Length + nonce.Length + tag.Length + cipher.Length];
            Buffer.BlockCopy(salt, 0, blob, 0, salt.Length);
            Buffer.BlockCopy(nonce, 0, blob, salt.Length, nonce.Length);
            Buffer.BlockCopy(tag, 0, blob, salt.Length + nonce.Length, tag.Length);
            Buffer.BlockCopy(cipher, 0, blob, salt.Length + nonce.Length + tag.Length, cipher.Length);
            return blob;
        }
        finally
        {
            // The derived key is zeroed even if encryption throws.
            CryptographicOperations.ZeroMemory(derived);
        }
    }

    private static byte[] DecryptWithPassword(byte[] blob, string password)
    {
        // 44 is the 16-byte salt plus the 12-byte nonce plus the 16-byte tag. A blob of exactly 44
        // bytes decrypts to an empty array.
        if (blob.Length < 44)
        {
            throw new InvalidDataException("Encrypted credential backup entry is truncated.");
        }

        byte[] salt = blob[..16].ToArray();
        byte[] nonce = blob[16..28].ToArray();
        byte[] tag = blob[28..44].ToArray();
        byte[] cipher = blob[44..].ToArray();
        byte[] plain = new byte[cipher.Length];

        byte[] derived = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            salt,
            Pbkdf2Iterations,
            HashAlgorithmName.SHA256,
            32);

        try
        {
            using AesGcm aesGcm = new(derived, tag.Length);
            // Throws if the tag does not verify, which covers both a wrong password and a changed
            // blob.
            aesGcm.Decrypt(nonce, cipher, tag, plain);
            return plain;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(derived);
        }
    }
}
