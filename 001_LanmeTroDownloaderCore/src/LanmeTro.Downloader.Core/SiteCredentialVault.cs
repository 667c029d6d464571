/*
 * Stores per-host usernames and passwords in a JSON file and encrypts each password with AES-GCM
 * under a 32-byte key. In portable mode that key comes from PBKDF2 over a master password and a
 * salt kept in the file. Otherwise it is a random key wrapped by Windows DPAPI and kept in a
 * separate key file, named from a hash of the vault path. Saving loads the file, replaces the
 * host's entry, encrypts the password and rewrites the whole file. Reading loads the file,
 * resolves the key and decrypts the entries one by one, dropping any that fail. Loading also turns
 * an older plaintext array into encrypted entries in place, and construction converts an older raw
 * key file into DPAPI form.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanmeTro.Downloader.Data;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// No decrypted key is kept between calls: each save or read resolves the key again and zeroes it
/// in a finally block.
/// </summary>
public sealed class SiteCredentialVault
{
    /// <summary>
    /// Used only in portable mode. Changing it changes the derived key, so existing portable vaults
    /// would no longer decrypt.
    /// </summary>
    private const int Pbkdf2Iterations = 600_000;

    private readonly string _vaultFilePath;
    /// <summary>
    /// Used by the legacy-key migration and by key resolution outside portable mode.
    /// </summary>
    private readonly string _dpapiKeyFilePath;
    /// <summary>
    /// Portable mode is on whenever a non-blank master password is supplied. The password is kept
    /// exactly as given.
    /// </summary>
    private readonly bool _isPortableMode;
    private readonly string? _portablePassword;

    public SiteCredentialVault(
        string? vaultFilePath = null,
        string? portableMasterPassword = null,
        string? customDpapiKeyDirectory = null)
    {
        // A null or blank path falls back to vault.json in the default data directory.
        var resolvedVaultFilePath = string.IsNullOrWhiteSpace(vaultFilePath)
            ? Path.Combine(DownloaderDbContextFactory.DefaultDataDirectory, "vault.json")
            : vaultFilePath;

        // Relative paths are made absolute here, so the key-file hash below depends on the vault's
        // absolute location.
        _vaultFilePath = Path.GetFullPath(resolvedVaultFilePath);
        _isPortableMode = !string.IsNullOrWhiteSpace(portableMasterPassword);
        _portablePassword = portableMasterPassword;

        // GetDirectoryName returns null for a root path; the current directory is then used
        // instead.
        var vaultDir = Path.GetDirectoryName(_vaultFilePath) ?? Directory.GetCurrentDirectory();

        string resolvedKeyDir;
        if (!string.IsNullOrWhiteSpace(customDpapiKeyDirectory))
        {
            resolvedKeyDir = Path.GetFullPath(customDpapiKeyDirectory);
        }
        else
        {
            resolvedKeyDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LanmeTro", "KeyStore");
        }
        
        // If the key directory is the vault directory (ignoring case and trailing separators), the
        // key moves into a subfolder so the wrapped key never sits beside the vault file.
        if (string.Equals(
            vaultDir.TrimEnd(Path.DirectorySeparatorChar), 
            resolvedKeyDir.TrimEnd(Path.DirectorySeparatorChar), 
            StringComparison.OrdinalIgnoreCase))
        {
            resolvedKeyDir = Path.Combine(resolvedKeyDir, "_dpapi_keystore");
        }
        
        // The key file name carries the first 16 hex characters of SHA-256 over the upper-cased
        // full vault path. Each vault location therefore gets its own vault_<hash>.dpapi file in a
        // shared key directory, while paths that differ only in case share one.
        var hashInput = Encoding.UTF8.GetBytes(_vaultFilePath.ToUpperInvariant());
        var hashBytes = SHA256.HashData(hashInput);
        var uniqueVaultHash = Convert.ToHexString(hashBytes)[..16];
        _dpapiKeyFilePath = Path.Combine(resolvedKeyDir, $"vault_{uniqueVaultHash}.dpapi");

        // Runs on every construction but returns early when there is no legacy key or the new key
        // file already exists.
        MigrateLegacyKeyIfNeeded(vaultDir);
    }

    /// <summary>
    /// On Windows only, converts a raw 32-byte vault.key beside the vault into a DPAPI-wrapped key
    /// file. It writes a unique temp file, reads it back, unwraps it and compares the result in
    /// fixed time before moving it into place and deleting the old key. On a mismatch the temp file
    /// is removed and the legacy key stays. Any exception is swallowed, so construction does not
    /// fail here.
    /// </summary>
    private void MigrateLegacyKeyIfNeeded(string vaultDir)
    {
        try
        {
            var legacyKeyPath = Path.Combine(vaultDir, "vault.key");
            if (!File.Exists(legacyKeyPath))
                return;

            if (File.Exists(_dpapiKeyFilePath))
                return;

            var legacyRawKey = File.ReadAllBytes(legacyKeyPath);
            // A legacy key of any other length, or on another platform, is not migrated; it is
            // only zeroed in memory.
            if (legacyRawKey.Length == 32 && OperatingSystem.IsWindows())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_dpapiKeyFilePath)!);

                var tempDpapiPath = $"{_dpapiKeyFilePath}.tmp.{Guid.NewGuid():N}";

                var encryptedLegacyBytes = ProtectCurrentUserData(legacyRawKey);
                File.WriteAllBytes(tempDpapiPath, encryptedLegacyBytes);

                var roundTripDecrypted = UnprotectCurrentUserData(File.ReadAllBytes(tempDpapiPath));
                if (CryptographicOperations.FixedTimeEquals(roundTripDecrypted, legacyRawKey))
                {
                    // Checked again right before the move, because File.Move without overwrite
                    // throws if the target already exists.
                    if (!File.Exists(_dpapiKeyFilePath))
                    {
                        File.Move(tempDpapiPath, _dpapiKeyFilePath);
                    }
                    
                    CryptographicOperations.ZeroMemory(roundTripDecrypted);
                    CryptographicOperations.ZeroMemory(legacyRawKey);

                    // A failed delete is ignored. The next construction then returns early because
                    // the DPAPI file exists.
                    try { File.Delete(legacyKeyPath); } catch {}
                    return;
                }
                CryptographicOperations.ZeroMemory(roundTripDecrypted);
                if (File.Exists(tempDpapiPath))
                    File.Delete(tempDpapiPath);
            }    
            CryptographicOperations.ZeroMemory(legacyRawKey);
        }
        catch
        {
            
        }
    }

    public string VaultFilePath => _vaultFilePath;
    public string DpapiKeyFilePath => _dpapiKeyFilePath;
    public bool IsPortableMode => _isPortableMode;

    /// <summary>
    /// Upserts one credential. The host is trimmed and lowercased, so " Example.COM " replaces any
    /// entry for "example.com", and entries for other hosts are carried over.
    /// </summary>
    public async Task SaveCredentialAsync(string hostPattern, string username, string password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hostPattern);
        var normalizedHost = hostPattern.Trim().ToLowerInvariant();

        // Read errors propagate here, unlike in reads. An unreadable vault is therefore not
        // overwritten with a file that holds only the new entry.
        var diskFile = await LoadDiskFileAsync(rethrowReadErrors: true).ConfigureAwait(false);

        var entries = diskFile.Entries;
        entries.RemoveAll(e => e.HostPattern.Equals(normalizedHost, StringComparison.OrdinalIgnoreCase));

        // Reuses the stored salt so existing entries still decrypt under the same PBKDF2 key. A
        // fresh 16-byte salt is drawn only when the file has none. Key resolution ignores the salt
        // outside portable mode.
        var saltBytes = string.IsNullOrWhiteSpace(diskFile.SaltBase64)
            ? RandomNumberGenerator.GetBytes(16)
            : Convert.FromBase64String(diskFile.SaltBase64);
        
        var key = ResolveEncryptionKey(saltBytes);
        try
        {
            // A new 12-byte nonce is used for each encryption. The nonce, the ciphertext (same
            // length as the UTF-8 password) and the 16-byte tag are stored as Base64. A null
            // password is encrypted as an empty string.
            var nonce = RandomNumberGenerator.GetBytes(12);
            var plainBytes = Encoding.UTF8.GetBytes(password ?? string.Empty);
            var cipherBytes = new byte[plainBytes.Length];
            var tag = new byte[16];

            using (var aesGcm = new AesGcm(key, 16))
            {
                aesGcm.Encrypt(nonce, plainBytes, cipherBytes, tag);
            }

            entries.Add(new VaultDiskEntry(
                normalizedHost,
                username.Trim(),
                Convert.ToBase64String(nonce),
                Convert.ToBase64String(cipherBytes),
                Convert.ToBase64String(tag)));

            // The salt is written only in portable mode; DPAPI vaults store null.
            var updatedDiskFile = new VaultDiskFile(
                _isPortableMode ? "Portable-PBKDF2-SHA256" : "Standard-DPAPI-CurrentUser",
                _isPortableMode ? Convert.ToBase64String(saltBytes) : null,
                entries);

            var directory = Path.GetDirectoryName(_vaultFilePath);
            Directory.CreateDirectory(directory!);

            var json = JsonSerializer.Serialize(updatedDiskFile, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            // Overwrites the vault file with the full entry list.
            await File.WriteAllTextAsync(_vaultFilePath, json, Encoding.UTF8).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Matches the URI host exactly or as a subdomain of a stored pattern. With pattern
    /// "example.com", both "example.com" and "cdn.example.com" match, but "badexample.com" does
    /// not, because the leading dot is required. The first match in file order wins, and every call
    /// decrypts the whole vault.
    /// </summary>
    public async Task<SiteCredentialEntry?> FindCredentialForUriAsync(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        var host = uri.Host.ToLowerInvariant();

        var all = await GetAllAsync().ConfigureAwait(false);
        return all.FirstOrDefault(e =>
            host.Equals(e.HostPattern, StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith("." + e.HostPattern, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<string?> TryGetAuthorizationHeaderAsync(Uri uri)
    {
        var cred = await FindCredentialForUriAsync(uri).ConfigureAwait(false);
        if (cred is null)
            return null;

        // A username of "Bearer" (any case) or a blank username makes the password a bearer token.
        // Otherwise "user:password" is UTF-8 encoded and Base64-encoded for Basic: user "a" with
        // password "b" gives "Basic YTpi".
        if (string.Equals(cred.Username, "Bearer", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(cred.Username))
        {
            return $"Bearer {cred.Password}";
        }

        var basicStr = $"{cred.Username}:{cred.Password}";
        var basicB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(basicStr));
        return $"Basic {basicB64}";
    }

    /// <summary>
    /// Decrypts all entries with one resolved key. Entries whose Base64 or tag check fails are
    /// skipped, so the result can hold fewer items than the file. If the key cannot be resolved
    /// (blank master password, DPAPI error or a non-Windows platform), the result is empty instead
    /// of an exception.
    /// </summary>
    public async Task<IReadOnlyList<SiteCredentialEntry>> GetAllAsync()
    {
        var diskFile = await LoadDiskFileAsync().ConfigureAwait(false);

        if (diskFile.Entries.Count == 0)
        {
            return Array.Empty<SiteCredentialEntry>();
        }

        var saltBytes = !string.IsNullOrWhiteSpace(diskFile.SaltBase64)
            ? Convert.FromBase64String(diskFile.SaltBase64)
            : null;

        byte[] key;
        try
        {
            // Without a stored salt, a random one is passed; the DPAPI path ignores it.
            key = ResolveEncryptionKey(saltBytes ?? RandomNumberGenerator.GetBytes(16));
        }
        catch
        {
            return Array.Empty<SiteCredentialEntry>();
        }

        var decryptedList = new List<SiteCredentialEntry>(diskFile.Entries.Count);
        try
        {
            foreach (var entry in diskFile.Entries)
            {
                try
                {
                    var nonce = Convert.FromBase64String(entry.NonceBase64);
                    var cipher = Convert.FromBase64String(entry.CipherBase64);
                    var tag = Convert.FromBase64String(entry.TagBase64);
                    var plain = new byte[cipher.Length];

                    using (var aesGcm = new AesGcm(key, 16))
                    {
                        // Decrypt throws on a wrong key or altered data, and the empty catch below
                        // drops that entry.
                        aesGcm.Decrypt(nonce, cipher, tag, plain);
                        var password = Encoding.UTF8.GetString(plain);
                        decryptedList.Add(new SiteCredentialEntry(entry.HostPattern, entry.Username, password));
                    }
                }
                catch
                {
                    
                }
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }

        return decryptedList;
    }

    /// <summary>
    /// In portable mode, the master password counts as correct only if every stored entry decrypts.
    /// Outside portable mode, and for an empty vault, the result is always true. The file is loaded
    /// twice, once here and once inside GetAllAsync.
    /// </summary>
    public async Task<bool> VerifyPasswordAsync()
    {
        if (!_isPortableMode)
            return true;
            
        var diskFile = await LoadDiskFileAsync().ConfigureAwait(false);
        if (diskFile.Entries.Count == 0)
            return true;

        var decrypted = await GetAllAsync().ConfigureAwait(false);
        return decrypted.Count == diskFile.Entries.Count;
    }

    /// <summary>
    /// The same fixed entropy is passed to both Protect and Unprotect. Data wrapped with any other
    /// entropy will not unwrap.
    /// </summary>
    private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("LanmeTroDownloader-DPAPI-CurrentUser-v2");

    /// <summary>
    /// In portable mode, derives 32 bytes with PBKDF2-SHA256 from the master password and the salt.
    /// Otherwise it unwraps the key file. If that file is missing or unwraps to a length other than
    /// 32, a new random key is generated and written over it, so entries encrypted under an earlier
    /// key no longer decrypt. Unwrap exceptions propagate to the caller.
    /// </summary>
    private byte[] ResolveEncryptionKey(byte[] saltBytes)
    {
        if (_isPortableMode)
        {
            if (string.IsNullOrWhiteSpace(_portablePassword))
                throw new InvalidOperationException("Portable credential vault requires a user master password.");

            return Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(_portablePassword),
                saltBytes,
                Pbkdf2Iterations,
                HashAlgorithmName.SHA256,
                32);
        }

        var keyDir = Path.GetDirectoryName(_dpapiKeyFilePath)!;
        Directory.CreateDirectory(keyDir);

        if (File.Exists(_dpapiKeyFilePath))
        {
            var encryptedBytes = File.ReadAllBytes(_dpapiKeyFilePath);
            var decryptedBytes = UnprotectCurrentUserData(encryptedBytes);
            if (decryptedBytes.Length == 32)
            {
                return decryptedBytes;
            }
        }

        var newRawKey = RandomNumberGenerator.GetBytes(32);
        var encryptedNewKey = ProtectCurrentUserData(newRawKey);
        File.WriteAllBytes(_dpapiKeyFilePath, encryptedNewKey);
        return newRawKey;
    }

    /// <summary>
    /// DPAPI is reached only on Windows. Elsewhere a PlatformNotSupportedException goes to the
    /// caller, so non-portable mode cannot resolve a key off Windows.
    /// </summary>
    private static byte[] ProtectCurrentUserData(byte[] plainBytes)
    {
        if (OperatingSystem.IsWindows())
            return WindowsDpapiNative.Protect(plainBytes, DpapiEntropy);
            
        throw new PlatformNotSupportedException("Windows DPAPI is only supported on Windows.");
    }

    private static byte[] UnprotectCurrentUserData(byte[] encryptedBytes)
    {
        if (OperatingSystem.IsWindows())
            return WindowsDpapiNative.Unprotect(encryptedBytes, DpapiEntropy);
            
        throw new PlatformNotSupportedException("Windows DPAPI is only supported on Windows.");
    }

    /// <summary>
    /// Returns an empty vault in the current mode's format when the file does not exist. A JSON
    /// object is read as the current format. An array whose first element has a Password property
    /// is treated as plaintext: it is encrypted, written back and returned. Any other array,
    /// including an empty one, is read as encrypted entries tagged Legacy. Unless rethrowReadErrors
    /// is set, any read, parse or migration exception gives an empty vault.
    /// </summary>
    private async Task<VaultDiskFile> LoadDiskFileAsync(bool rethrowReadErrors = false)
    {
        if (!File.Exists(_vaultFilePath))
        {
            return new VaultDiskFile(
                _isPortableMode ? "Portable-PBKDF2-SHA256" : "Standard-DPAPI-CurrentUser",
                null,
                new List<VaultDiskEntry>());
        }

        try
        {
            var json = await File.ReadAllTextAsync(_vaultFilePath, Encoding.UTF8).ConfigureAwait(false);
            
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (root.ValueKind == JsonValueKind.Array)
            {
                var elements = root.EnumerateArray().ToList();
                if (elements.Count > 0)
                {
                    var firstElem = elements[0];
                    // Only the first element decides that the array is plaintext. An element
                    // missing HostPattern, Username or Password then makes GetProperty throw, and
                    // the outer catch handles that.
                    if (firstElem.TryGetProperty("Password", out var _))
                    {
                        var plaintextCreds = elements.Select(elem => new SiteCredentialEntry(
                            elem.GetProperty("HostPattern").GetString() ?? "",
                            elem.GetProperty("Username").GetString() ?? "",
                            elem.GetProperty("Password").GetString() ?? "")).ToList();

                        // A new salt is drawn only in portable mode. Outside it, key resolution
                        // receives a throwaway salt and the written file gets a null salt.
                        var newSaltBytes = _isPortableMode ? RandomNumberGenerator.GetBytes(16) : Array.Empty<byte>();
                        var keyBytes = ResolveEncryptionKey(newSaltBytes.Length > 0 ? newSaltBytes : RandomNumberGenerator.GetBytes(16));
                        try
                        {
                            var encryptedEntries = new List<VaultDiskEntry>(plaintextCreds.Count);
                            using (var aesGcm = new AesGcm(keyBytes, 16))
                            {
                                foreach (var cred in plaintextCreds)
                                {
                                    var nonce = RandomNumberGenerator.GetBytes(12);
                                    var plainBytes = Encoding.UTF8.GetBytes(cred.Password ?? string.Empty);
                                    var cipherBytes = new byte[plainBytes.Length];
                                    var tag = new byte[16];
                                    try
                                    {
                                        aesGcm.Encrypt(nonce, plainBytes, cipherBytes, tag);
                                        encryptedEntries.Add(new VaultDiskEntry(
                                            cred.HostPattern.Trim().ToLowerInvariant(),
                                            cred.Username.Trim(),
                                            Convert.ToBase64String(nonce),
                                            Convert.ToBase64String(cipherBytes),
                                            Convert.ToBase64String(tag)));
                                    }
                                    finally
                                    {
                                        CryptographicOperations.ZeroMemory(plainBytes);
                                    }
                                }

                                // Each entry is decrypted again with the same AesGcm instance and
                                // compared ordinally with its source password. The first mismatch
                                // or exception aborts the whole migration before anything is
                                // written.
                                bool roundTripSucceeded = true;
                                for (int i = 0; i < encryptedEntries.Count; i++)
                                {
                                    var entry = encryptedEntries[i];
                                    var originalPassword = plaintextCreds[i].Password ?? string.Empty;
                                    var nonce = Convert.FromBase64String(entry.NonceBase64);
                                    var cipherBytes = Convert.FromBase64String(entry.CipherBase64);
                                    var tagBytes = Convert.FromBase64String(entry.TagBase64);
                                    var plainBytes = new byte[cipherBytes.Length];
                                    try
                                    {
                                        aesGcm.Decrypt(nonce, cipherBytes, tagBytes, plainBytes);
                                        if (!string.Equals(Encoding.UTF8.GetString(plainBytes), originalPassword, StringComparison.Ordinal))
                                        {
                                            roundTripSucceeded = false;
                                            break;
                                        }
                                    }
                                    catch
                                    {
                                        roundTripSucceeded = false;
                                        break;
                                    }
                                    finally
                                    {
                                        CryptographicOperations.ZeroMemory(plainBytes);
                                    }
                                }

                                if (!roundTripSucceeded)
                                    throw new CryptographicException("Plaintext migration failed: Decryption round-trip check failed for one or more entries.");
                            }

                            var updatedDiskFile = new VaultDiskFile(
                                _isPortableMode ? "Portable-PBKDF2-SHA256" : "Standard-DPAPI-CurrentUser",
                                newSaltBytes.Length > 0 ? Convert.ToBase64String(newSaltBytes) : null,
                                encryptedEntries);

                            // The new content goes to a unique temp file, which is read back and
                            // deserialized. The vault is replaced only if the entry count matches.
                            var tempPath = $"{_vaultFilePath}.tmp.{Guid.NewGuid():N}";
                            var jsonOut = JsonSerializer.Serialize(updatedDiskFile, new JsonSerializerOptions { WriteIndented = true });
                            await File.WriteAllTextAsync(tempPath, jsonOut, Encoding.UTF8).ConfigureAwait(false);

                            var verifyDiskFile = JsonSerializer.Deserialize<VaultDiskFile>(await File.ReadAllTextAsync(tempPath).ConfigureAwait(false));
                            if (verifyDiskFile == null || verifyDiskFile.Entries.Count != encryptedEntries.Count)
                            {
                                if (File.Exists(tempPath)) File.Delete(tempPath);
                                throw new CryptographicException("Plaintext migration failed: Serialized file verification failed.");
                            }

                            // Before the replace, the old plaintext file is overwritten in place
                            // with zero bytes, as many as its length, in chunks of at most 4096,
                            // then flushed to disk. A 10,000-byte file, for example, is written as
                            // 4096, 4096 and 1808 zero bytes. Any exception here is ignored and
                            // the move still happens.
                            try
                            {
                                var oldLen = new FileInfo(_vaultFilePath).Length;
                                if (oldLen > 0)
                                {
                                    var buffer = new byte[Math.Min(4096, (int)oldLen)];
                                    using var stream = new FileStream(_vaultFilePath, FileMode.Open, FileAccess.Write, FileShare.None);
                                    var remaining = oldLen;
                                    while (remaining > 0)
                                    {
                                        var writeLen = (int)Math.Min(remaining, buffer.Length);
                                        stream.Write(buffer, 0, writeLen);
                                        remaining -= writeLen;
                                    }
                                    stream.Flush(flushToDisk: true);
                                }
                            }
                            catch { }

                            // The move replaces the zeroed original with the encrypted file. The
                            // verified deserialized copy is returned, so the caller sees the
                            // migrated entries.
                            File.Move(tempPath, _vaultFilePath, overwrite: true);
                            return verifyDiskFile;
                        }
                        finally
                        {
                            CryptographicOperations.ZeroMemory(keyBytes);
                        }
                    }
                }

                // The elements are read as already-encrypted entries with no salt.
                var legacyEntries = System.Text.Json.JsonSerializer.Deserialize<List<VaultDiskEntry>>(json) ?? new List<VaultDiskEntry>();
                return new VaultDiskFile("Legacy", null, legacyEntries);
            }

            // A JSON null literal deserializes to null and falls back to an empty DPAPI-format
            // vault.
            return System.Text.Json.JsonSerializer.Deserialize<VaultDiskFile>(json) 
                ?? new VaultDiskFile("Standard-DPAPI-CurrentUser", null, new List<VaultDiskEntry>());
        }
        catch when (!rethrowReadErrors)
        {
            return new VaultDiskFile("Standard-DPAPI-CurrentUser", null, new List<VaultDiskEntry>());
        }
    }

    /// <summary>
    /// P/Invoke wrapper over CryptProtectData and CryptUnprotectData. No machine-scope flag is
    /// passed, so the protection is bound to the current Windows user.
    /// </summary>
    private static class WindowsDpapiNative
    {
        /// <summary>
        /// Sequential layout matching the native DATA_BLOB: a byte count followed by a pointer.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct DataBlob
        {
            public int cbData;
            public System.IntPtr pbData;
        }

        [System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptProtectData(
            ref DataBlob pDataIn,
            string szDataDescr,
            ref DataBlob pOptionalEntropy,
            System.IntPtr pvReserved,
            System.IntPtr pPromptStruct,
            uint dwFlags,
            out DataBlob pDataOut);

        [System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptUnprotectData(
            ref DataBlob pDataIn,
            System.IntPtr ppszDataDescr,
            ref DataBlob pOptionalEntropy,
            System.IntPtr pvReserved,
            System.IntPtr pPromptStruct,
            uint dwFlags,
            out DataBlob pDataOut);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern System.IntPtr LocalFree(System.IntPtr hMem);

        /// <summary>
        /// CRYPTPROTECT_UI_FORBIDDEN makes the call fail instead of showing any prompt.
        /// </summary>
        private const uint CryptProtectUiForbidden = 0x1u;

        /// <summary>
        /// Pins the input and entropy arrays so their addresses stay fixed during the native call.
        /// It copies the native output into a managed array and frees the native buffer with
        /// LocalFree. Both pins are released in finally, even when the call fails. The description
        /// string is stored inside the protected blob.
        /// </summary>
        public static byte[] Protect(byte[] plainData, byte[] entropy)
        {
            var plainHandle = System.Runtime.InteropServices.GCHandle.Alloc(plainData, System.Runtime.InteropServices.GCHandleType.Pinned);
            var entropyHandle = System.Runtime.InteropServices.GCHandle.Alloc(entropy, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                var dataIn = new DataBlob
                {
                    cbData = plainData.Length,
                    pbData = plainHandle.AddrOfPinnedObject()
                };

                var entropyIn = new DataBlob
                {
                    cbData = entropy.Length,
                    pbData = entropyHandle.AddrOfPinnedObject()
                };

                if (!CryptProtectData(
                        ref dataIn,
                        "LanmeTroVaultKey",
                        ref entropyIn,
                        System.IntPtr.Zero,
                        System.IntPtr.Zero,
                        CryptProtectUiForbidden,
                        out var dataOut))
                {
                    // GetLastWin32Error is meaningful only because the import sets SetLastError =
                    // true. The error code is passed to the exception.
                    throw new CryptographicException(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                }

                try
                {
                    var result = new byte[dataOut.cbData];
                    System.Runtime.InteropServices.Marshal.Copy(dataOut.pbData, result, 0, dataOut.cbData);
                    return result;
                }
                finally
                {
                    if (dataOut.pbData != System.IntPtr.Zero)
                    {
                        LocalFree(dataOut.pbData);
                    }
                }
            }
            finally
            {
                plainHandle.Free();
                entropyHandle.Free();
            }
        }

        /// <summary>
        /// Works like Protect but does not request the stored description. It throws when the
        /// entropy or the Windows user differs from the one used to protect the data.
        /// </summary>
        public static byte[] Unprotect(byte[] protectedData, byte[] entropy)
        {
            var dataHandle = System.Runtime.InteropServices.GCHandle.Alloc(protectedData, System.Runtime.InteropServices.GCHandleType.Pinned);
            var entropyHandle = System.Runtime.InteropServices.GCHandle.Alloc(entropy, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                var dataIn = new DataBlob
                {
                    cbData = protectedData.Length,
                    pbData = dataHandle.AddrOfPinnedObject()
                };

                var entropyIn = new DataBlob
                {
                    cbData = entropy.Length,
                    pbData = entropyHandle.AddrOfPinnedObject()
                };

                if (!CryptUnprotectData(
                        ref dataIn,
                        System.IntPtr.Zero,
                        ref entropyIn,
                        System.IntPtr.Zero,
                        System.IntPtr.Zero,
                        CryptProtectUiForbidden,
                        out var dataOut))
                {
                    throw new CryptographicException(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                }

                try
                {
                    var result = new byte[dataOut.cbData];
                    System.Runtime.InteropServices.Marshal.Copy(dataOut.pbData, result, 0, dataOut.cbData);
                    return result;
                }
                finally
                {
                    if (dataOut.pbData != System.IntPtr.Zero)
                    {
                        LocalFree(dataOut.pbData);
                    }
                }
            }
            finally
            {
                dataHandle.Free();
                entropyHandle.Free();
            }
        }
    }
}
