using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Represents the parsed status of a specific browser integration snapshot
/// </summary>
/// <param name="BrowserName">Display name of the browser</param>
/// <param name="IsBrowserInstalled">Whether the browser executable is detected in the HKLM or HKCU App Paths</param>
/// <param name="IsNativeHostRegistered">Whether the manifest registry key exists under HKCU pointing to an active file</param>
/// <param name="IsExternalExtensionStaged">Whether an external extension update_url stub key is registered under HKCU</param>
/// <param name="ExtensionId">Extension ID expected for the browser</param>
public sealed record BrowserIntegrationStatus(
    string BrowserName,
    bool IsBrowserInstalled,
    bool IsNativeHostRegistered,
    bool IsExternalExtensionStaged,
    string ExtensionId);

/// <summary>
/// Encapsulates results returned from a batch registration update operation
/// </summary>
/// <param name="Success">True if registration completed with zero critical exceptions</param>
/// <param name="ChromiumManifestPath">Compiled manifest path shared across Chromium family browsers</param>
/// <param name="FirefoxManifestPath">Compiled manifest path dedicated to Mozilla Firefox</param>
/// <param name="RegisteredBrowserCount">Number of browser registry keys updated</param>
/// <param name="ErrorMessage">Captured exception message on failure, or null on success</param>
public sealed record BrowserRegistrationResult(
    bool Success,
    string ChromiumManifestPath,
    string FirefoxManifestPath,
    int RegisteredBrowserCount,
    string? ErrorMessage = null);

/// <summary>
/// Manages native messaging host manifest files and Windows Registry tree bindings for browser IPC
/// </summary>
public static class BrowserIntegrationService
{
    /// <summary>
    /// Standard native messaging host identifier used by Google Chrome and Mozilla Firefox
    /// </summary>
    public const string NativeHostName = "net.fenlevex.downloader";

    /// <summary>
    /// Stable cryptographic public key for chrome-extension://iiemjnhiklbndfmbjghgccflalbdkcnd/
    /// </summary>
    public const string ChromiumPublicKey = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA14+8UbS+IBqL41JNLw71fA7ZSra9reLC8/SHNh7RQWpoB0hA368OCnjQdC6A2je/EmJsecxgEkK74slLZPNrv/tfV3pU9zSzy3uPBR7d+BwHkWWLW9EB5V0Yx5CE+pIVZru6kAPM4k1tySA2wUQ5FSlr2GetulxEcHC0qiH2ej8f/FZdOIGDgKWQ1dS0tkXQOvouSuq3tKCNI3lspgvnrmFqANSL7hdAbSqrnxlAAaIxAovLQmBvFc6Jz3/n+mYwsIZBV/UYp5jDFtnQKRvT6RYZYGuTDwNQYSJqalNl1uoVku55ZdsQvHF5ZiPAznLbOTHq4E13O4PAfViGdYz9wQIDAQAB";

    /// <summary>
    /// Fixed native messaging extension ID corresponding to the bundled Chromium extension
    /// </summary>
    public const string ChromiumExtensionId = "iiemjnhiklbndfmbjghgccflalbdkcnd";

    /// <summary>
    /// Fixed native messaging extension ID corresponding to the bundled Firefox extension
    /// </summary>
    public const string FirefoxExtensionId = "extension@fenlevex.net";

    /// <summary>
    /// Default directory under the roaming application data folder where manifests and handshake status are stored
    /// </summary>
    public static string DefaultManifestDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanmeTro", "Downloader", "NativeHosts");

    /// <summary>
    /// Null-valued entries are left out of the output rather than written as JSON null.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedJsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Derives a deterministic 32-character ID ([a-p] alphabet) from a Base64 public key
    /// Replicates Chrome's algorithm: SHA256 hash of decoded public key bytes, where each byte yields two chars using base16 ('a' to 'p')
    /// </summary>
    public static string ComputeChromiumExtensionId(string publicKeyBase64)
    {
        // Blank or malformed input throws instead of yielding an ID; Convert.FromBase64String
        // throws FormatException on bad Base64.
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKeyBase64);
        var keyBytes = Convert.FromBase64String(publicKeyBase64.Trim());
        var hash = System.Security.Cryptography.SHA256.HashData(keyBytes);
        Span<char> chars = stackalloc char[32];
        // Only the first 16 of the 32 hash bytes are used, and each gives two letters, so the
        // result is always 32 characters. Each nibble 0..15 maps to 'a'..'p'. For example, byte
        // 0x3C gives 'a'+3 = 'd' and 'a'+12 = 'm'.
        for (int i = 0; i < 16; i++)
        {
            int b = hash[i];
            chars[i * 2] = (char)('a' + ((b >> 4) & 0x0F));
            chars[i * 2 + 1] = (char)('a' + (b & 0x0F));
        }
        return new string(chars);
    }

    /// <summary>
    /// Compiles a valid UTF-8 JSON manifest string for Chromium browsers (Chrome, Edge, Brave)
    /// </summary>
    /// <remarks>
    /// Chromium browsers allow specific extension origins to load the native host. We include the canonical packed ID at the head of the list, and securely append auxiliary unpacked development identifiers if present.
    /// </remarks>
    public static string BuildChromiumHostManifestJson(string hostExePath, IEnumerable<string>? additionalExtensionIds = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hostExePath);
        // This is the same ID as ChromiumExtensionId, written as a literal; keep the two in step.
        // It always stays first in the list.
        List<string> allowedOrigins = ["chrome-extension://iiemjnhiklbndfmbjghgccflalbdkcnd/"];

        if (additionalExtensionIds is not null)
        {
            foreach (var extId in additionalExtensionIds)
            {
                // A null entry becomes null here and is skipped. Case is folded so that mixed-case
                // input matches the lowercase shape from ComputeChromiumExtensionId.
                var sanitized = extId?.Trim().ToLowerInvariant();
                // Anything other than 32 letters in 'a'..'p' is dropped silently rather than
                // rejected, so bad extra IDs never fail the manifest build.
                if (string.IsNullOrWhiteSpace(sanitized) ||
                    sanitized.Length != 32 ||
                    !sanitized.All(static c => c >= 'a' && c <= 'p'))
                {
                    continue;
                }

                var fullOrigin = $"chrome-extension://{sanitized}/";
                // Duplicates, including a repeat of the bundled ID, are skipped, so origins keep
                // first-seen order with no repeats.
                if (!allowedOrigins.Contains(fullOrigin, StringComparer.OrdinalIgnoreCase))
                {
                    allowedOrigins.Add(fullOrigin);
                }
            }
        }

        var manifest = new Dictionary<string, object?>
        {
            ["name"] = NativeHostName,
            ["description"] = "LanmeTro Downloader Native Messaging Host",
            ["path"] = Path.GetFullPath(hostExePath),
            ["type"] = "stdio",
            ["allowed_origins"] = allowedOrigins
        };
        return JsonSerializer.Serialize(manifest, IndentedJsonOptions);
    }

    /// <summary>
    /// Compiles a valid UTF-8 JSON manifest string for Mozilla Firefox
    /// </summary>
    /// <remarks>
    /// Firefox restricts native messaging hosts to explicit add-on Extension IDs defined in manifest.json browser_specific_settings.gecko.id
    /// </remarks>
    public static string BuildFirefoxHostManifestJson(string hostExePath, string firefoxExtensionId = FirefoxExtensionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hostExePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(firefoxExtensionId);

        var manifest = new Dictionary<string, object?>
        {
            ["name"] = NativeHostName,
            ["description"] = "LanmeTro Downloader Native Messaging Host",
            ["path"] = Path.GetFullPath(hostExePath),
            ["type"] = "stdio",
            ["allowed_extensions"] = new[] { firefoxExtensionId.Trim() }
        };
        return JsonSerializer.Serialize(manifest, IndentedJsonOptions);
    }

    /// <summary>
    /// Records an active heartbeat event from the browser extension into local system storage
    /// </summary>
    public static void RecordHandshakeHeartbeat(string? userAgent, string? messageType, string? customManifestDir = null)
    {
        // Heartbeat failures never reach the caller; every exception, including from directory
        // creation, is swallowed.
        try
        {
            // A blank custom directory falls back to the default, as in the other methods here.
            var targetDir = string.IsNullOrWhiteSpace(customManifestDir) ? DefaultManifestDirectory : customManifestDir;
            Directory.CreateDirectory(targetDir);
            var heartbeatPath = Path.Combine(targetDir, "handshake-status.json");
            var status = new BrowserHandshakeStatus(
                DateTimeOffset.UtcNow,
                string.IsNullOrWhiteSpace(userAgent) ? "Browser Extension" : userAgent.Trim(),
                string.IsNullOrWhiteSpace(messageType) ? "ping" : messageType.Trim());
            var json = JsonSerializer.Serialize(status, IndentedJsonOptions);
            // The file is fully overwritten, so only the latest heartbeat survives. It is written
            // as UTF-8 without a BOM.
            File.WriteAllText(heartbeatPath, json, new System.Text.UTF8Encoding(false));
        }
        catch
        {
            // Non-critical heartbeat log file error, ignore silently
        }
    }

    /// <summary>
    /// Reads the latest status of observed extension handshakes from local system storage
    /// </summary>
    public static BrowserHandshakeStatus? ReadHandshakeStatus(string? customManifestDir = null)
    {
        try
        {
            var targetDir = string.IsNullOrWhiteSpace(customManifestDir) ? DefaultManifestDirectory : customManifestDir;
            var heartbeatPath = Path.Combine(targetDir, "handshake-status.json");
            if (!File.Exists(heartbeatPath)) return null;
            var json = File.ReadAllText(heartbeatPath, System.Text.Encoding.UTF8);
            // A JSON literal null, a missing file, or any read or parse error all yield null, so
            // null means no known status.
            return JsonSerializer.Deserialize<BrowserHandshakeStatus>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Performs a holistic registration workflow, writing manifest files to persistent disk and binding all standard browser hives
    /// </summary>
    public static BrowserRegistrationResult RegisterAllBrowsers(string hostExePath, string? customManifestDir = null, bool stageExternalExtensions = true, IEnumerable<string>? additionalChromiumIds = null)
    {
        try
        {
            // Returns failure before any file or registry write when the host executable does not
            // exist.
            if (string.IsNullOrWhiteSpace(hostExePath) || !File.Exists(hostExePath))
            {
                return new BrowserRegistrationResult(false, string.Empty, string.Empty, 0, "BrowserHost executable not found.");
            }

            var absoluteHostPath = Path.GetFullPath(hostExePath);
            var targetDir = string.IsNullOrWhiteSpace(customManifestDir) ? DefaultManifestDirectory : customManifestDir;
            _ = Directory.CreateDirectory(targetDir);

            var chromiumJsonPath = Path.Combine(targetDir, "net.fenlevex.downloader.chromium.json");
            var firefoxJsonPath = Path.Combine(targetDir, "net.fenlevex.downloader.firefox.json");

            var utf8NoBom = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            // Both manifests are written before any registry key. If a write throws, the catch
            // returns failure and no key is set in this run.
            File.WriteAllText(chromiumJsonPath, BuildChromiumHostManifestJson(absoluteHostPath, additionalChromiumIds), utf8NoBom);
            File.WriteAllText(firefoxJsonPath, BuildFirefoxHostManifestJson(absoluteHostPath, FirefoxExtensionId), utf8NoBom);

            var updatedCount = 0;
            // On other platforms only the manifest files are written. The count stays 0 while
            // Success is still true.
            if (OperatingSystem.IsWindows())
            {
                // 1. Native Messaging Host registration keys (HKCU)
                string[] chromiumHives =
                [
                    @"Software\Google\Chrome\NativeMessagingHosts\net.fenlevex.downloader",
                    @"Software\Microsoft\Edge\NativeMessagingHosts\net.fenlevex.downloader",
                    @"Software\BraveSoftware\Brave-Browser\NativeMessagingHosts\net.fenlevex.downloader",
                    @"Software\Chromium\NativeMessagingHosts\net.fenlevex.downloader"
                ];

                foreach (var hivePath in chromiumHives)
                {
                    // CreateSubKey opens the key if it exists or creates it. The default value is
                    // overwritten with the manifest path.
                    using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(hivePath);
                    key?.SetValue(null, chromiumJsonPath);
                    // The count rises even when the key came back null, so on Windows it is always
                    // 5 when no exception occurs.
                    updatedCount++;
                }

                var firefoxHivePath = @"Software\Mozilla\NativeMessagingHosts\net.fenlevex.downloader";
                using var mozillaKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(firefoxHivePath);
                mozillaKey?.SetValue(null, firefoxJsonPath);
                updatedCount++;

                // 2. External extension update_url stubs (HKCU Extensions)
                // These point each browser to its extension store update URL for the CRX package.
                if (stageExternalExtensions)
                {
                    // Only Chrome, Edge and Brave get extension keys; there is none for Chromium
                    // or Firefox.
                    using var chromeExtKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Google\Chrome\Extensions\" + ChromiumExtensionId);
                    chromeExtKey?.SetValue("update_url", "https://clients2.google.com/service/update2/crx", Microsoft.Win32.RegistryValueKind.String);

                    using var edgeExtKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Edge\Extensions\" + ChromiumExtensionId);
                    edgeExtKey?.SetValue("update_url", "https://edge.microsoft.com/extensionwebstorebase/v1/crx", Microsoft.Win32.RegistryValueKind.String);

                    using var braveExtKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\BraveSoftware\Brave-Browser\Extensions\" + ChromiumExtensionId);
                    braveExtKey?.SetValue("update_url", "https://clients2.google.com/service/update2/crx", Microsoft.Win32.RegistryValueKind.String);
                }
            }

            return new BrowserRegistrationResult(true, chromiumJsonPath, firefoxJsonPath, updatedCount);
        }
        catch (Exception ex)
        {
            // Earlier steps are not undone, so files or keys written before the exception stay in
            // place while the paths come back empty.
            return new BrowserRegistrationResult(false, string.Empty, string.Empty, 0, ex.Message);
        }
    }

    /// <summary>
    /// Parses system integration state (installed detection, registry keys, and external extensions staging) for supported browsers
    /// </summary>
    public static IReadOnlyList<BrowserIntegrationStatus> InspectBrowsers(string? customManifestDir = null)
    {
        // Entries come in the same order and with the same IDs as on Windows, all flags false.
        if (!OperatingSystem.IsWindows())
        {
            return
            [
                new BrowserIntegrationStatus("Google Chrome", false, false, false, ChromiumExtensionId),
                new BrowserIntegrationStatus("Microsoft Edge", false, false, false, ChromiumExtensionId),
                new BrowserIntegrationStatus("Brave Browser", false, false, false, ChromiumExtensionId),
                new BrowserIntegrationStatus("Mozilla Firefox", false, false, false, FirefoxExtensionId)
            ];
        }

        return
        [
            InspectSingleBrowser("Google Chrome", "chrome.exe", @"Software\Google\Chrome\NativeMessagingHosts\net.fenlevex.downloader", @"Software\Google\Chrome\Extensions\" + ChromiumExtensionId, ChromiumExtensionId),
            InspectSingleBrowser("Microsoft Edge", "msedge.exe", @"Software\Microsoft\Edge\NativeMessagingHosts\net.fenlevex.downloader", @"Software\Microsoft\Edge\Extensions\" + ChromiumExtensionId, ChromiumExtensionId),
            InspectSingleBrowser("Brave Browser", "brave.exe", @"Software\BraveSoftware\Brave-Browser\NativeMessagingHosts\net.fenlevex.downloader", @"Software\BraveSoftware\Brave-Browser\Extensions\" + ChromiumExtensionId, ChromiumExtensionId),
            InspectSingleBrowser("Mozilla Firefox", "firefox.exe", @"Software\Mozilla\NativeMessagingHosts\net.fenlevex.downloader", @"Software\Mozilla\Firefox\Extensions", FirefoxExtensionId)
        ];
    }

    private static BrowserIntegrationStatus InspectSingleBrowser(string name, string appPathsExe, string nativeHostRegPath, string extRegPath, string extensionId)
    {
        var isInstalled = IsBrowserInstalledOnWindows(appPathsExe);
        var nativeHostRegistered = false;
        var extensionStaged = false;

        // Any registry or file error leaves both flags false while still reporting installation
        // state.
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var nativeKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(nativeHostRegPath);
                var manifestPath = nativeKey?.GetValue(null) as string;
                // A key whose manifest file has been deleted reads as not registered.
                nativeHostRegistered = !string.IsNullOrWhiteSpace(manifestPath) && File.Exists(manifestPath);

                using var extKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(extRegPath);
                // Either layout counts: an update_url value as the Chromium keys use, or a value
                // named after the extension ID under one shared key.
                extensionStaged = extKey is not null && (extKey.GetValue("update_url") is not null || extKey.GetValue(extensionId) is not null);
            }
        }
        catch
        {
            // Inspection error silently yields default false states
        }

        return new BrowserIntegrationStatus(name, isInstalled, nativeHostRegistered, extensionStaged, extensionId);
    }

    private static bool IsBrowserInstalledOnWindows(string exeName)
    {
        if (!OperatingSystem.IsWindows()) return false;

        try
        {
            // Check HKLM App Paths
            var appPathsRegPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exeName;
            // HKLM is checked before HKCU, and a hit in either hive is enough. A key that points
            // to a missing file does not count.
            using (var hklmKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(appPathsRegPath))
            {
                var executablePath = hklmKey?.GetValue(null) as string;
                // App Paths default values may be wrapped in quotes, which File.Exists would not
                // accept.
                if (executablePath is not null && File.Exists(executablePath.Trim('"')))
                {
                    return true;
                }
            }

            // Check HKCU App Paths
            using (var hkcuKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(appPathsRegPath))
            {
                var executablePath = hkcuKey?.GetValue(null) as string;
                if (executablePath is not null && File.Exists(executablePath.Trim('"')))
                {
                    return true;
                }
            }
        }
        catch
        {
            // Registry reading error, fallback to false
        }

        return false;
    }
}
