/*
 * Backs an options form for the downloader. The constructor copies a DownloaderSettings record
 * into bindable properties and converts units and enums into form-friendly values. SaveAsync
 * checks the parental PIN, validates and clamps the edited values, and builds a new record from
 * the initial one. It then persists the record, updates the static guard flags on
 * SecurityValidator, passes the record to the change callback and raises Saved.
 * Browser-integration commands report their status and errors through BrowserIntegrationSummary
 * and ErrorText.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed partial class OptionsViewModel : ObservableObject
{
    /// <summary>
    /// Persists the rebuilt settings record in SaveAsync; no other member uses it.
    /// </summary>
    private readonly SettingsService _service;
    /// <summary>
    /// Called with the new record only after it has been saved, so the rest of the app never sees
    /// settings that failed to persist.
    /// </summary>
    private readonly Action<DownloaderSettings> _settingsChanged;
    /// <summary>
    /// Kept unchanged as the base for SaveAsync's with-expression, so settings this form does not
    /// edit carry over as they were. Its PIN hash is also the one the current PIN is checked
    /// against.
    /// </summary>
    private readonly DownloaderSettings _initialSettings;

    /// <summary>
    /// A new array on every read; the "Custom" entry pairs with CustomDnsOverHttpsEndpoint.
    /// SaveAsync stores the chosen string as is, or "Cloudflare" when it is blank.
    /// </summary>
    public IReadOnlyList<string> DnsOverHttpsProviders => new[] { "Cloudflare", "CloudflareFamily", "Google", "Quad9", "Custom" };

    /// <summary>
    /// Recomputed on each read, so the texts follow the current language when the binding reads
    /// them again. The position of an entry is what gets saved: SaveAsync clamps
    /// PostQueuePowerActionIndex to 0–4, matching these five entries, and casts it straight to
    /// PostDownloadPowerAction.
    /// </summary>
    public IReadOnlyList<string> PostQueuePowerActionModes => LocalizationManager.Instance.Language == "ar"
        ? new[] { "لا شيء (إبقاء الجهاز يعمل)", "إغلاق البرنامج بعد اكتمال التحميلات", "وضع السكون (Sleep) لتوفير الطاقة", "وضع الإسبات (Hibernate)", "إيقاف تشغيل الكمبيوتر (Shutdown)" }
        : new[] { "None (Keep PC awake)", "Exit application when queue completes", "Sleep PC (Save Energy)", "Hibernate PC", "Shut down PC" };

        /// <summary>
        /// Two entries, matching the 0–1 clamp on MeteredNetworkModeIndex before it is cast to
        /// MeteredNetworkBehaviorMode.
        /// </summary>
        public IReadOnlyList<string> MeteredNetworkModes => LocalizationManager.Instance.Language == "ar"
            ? new[] { "تحذير المستخدم فقط (الافتراضي)", "إيقاف التحميل تلقائياً" }
            : new[] { "Warn user only (Default)", "Automatically pause downloads" };

        /// <summary>
        /// Three entries, matching the 0–2 clamp on SubfolderOrganizationIndex before it is cast to
        /// SubfolderOrganizationMode.
        /// </summary>
        public IReadOnlyList<string> SubfolderOrganizationModes => LocalizationManager.Instance.Language == "ar"
            ? new[] { "بدون تقسيم فرعي (مباشرة في مجلد التصنيف)", "حسب السنة والشهر (مثال: 2026-10)", "حسب اسم الموقع (مثال: downloads.example)" }
            : new[] { "None (Directly in category folder)", "By Year & Month (e.g. 2026-10)", "By Website Domain (e.g. downloads.example)" };

    /// <summary>
    /// Each [ObservableProperty] field generates a public property with change notification. The
    /// initializers are overwritten in the constructor, so they only matter before it runs.
    /// </summary>
    [ObservableProperty] private int defaultConnections;
    /// <summary>
    /// Kept as text so the user can leave it empty. SaveAsync turns empty or whitespace into a null
    /// limit and rejects other text that does not parse as an integer.
    /// </summary>
    [ObservableProperty] private string globalSpeedLimitKbps = "";
    [ObservableProperty] private string temporaryDirectory = "";
    [ObservableProperty] private bool minimizeToTrayOnClose;
    [ObservableProperty] private bool clipboardMonitorEnabled;
    [ObservableProperty] private bool showDropTargetOnStartup;
    [ObservableProperty] private int synchronizationIntervalMinutes;
    [ObservableProperty] private bool autoExtractZipOnComplete;
    [ObservableProperty] private int maxZipEntries = 2000;
    /// <summary>
    /// Shown in megabytes, while the record stores MaxZipUncompressedBytes. The constructor
    /// converts bytes to megabytes and SaveAsync converts them back.
    /// </summary>
    [ObservableProperty] private long maxZipUncompressedMb = 2048;
    [ObservableProperty] private double maxZipCompressionRatio = 100;
    [ObservableProperty] private bool playSoundOnComplete = true;
    [ObservableProperty] private string proxyAddress = "";
    [ObservableProperty] private string proxyUsername = "";
    [ObservableProperty] private bool smartSpeedLimitEnabled;
    [ObservableProperty] private int smartSpeedLimitKbps = 512;
    [ObservableProperty] private int smartSpeedStartHour = 9;
    [ObservableProperty] private int smartSpeedEndHour = 17;
    [ObservableProperty] private bool generateSha256SidecarOnComplete;
    [ObservableProperty] private bool enableDnsOverHttps;
    [ObservableProperty] private string completionWebhookUrl = "";
    [ObservableProperty] private bool warnOnDuplicateDownloads = true;
    [ObservableProperty] private bool pauseOnMeteredNetwork;
    [ObservableProperty] private int subfolderOrganizationIndex;
    [ObservableProperty] private bool allowHighConnectionCountUpTo32;
    [ObservableProperty] private int maxConnectionsPerHost = 8;
    [ObservableProperty] private bool applyMarkOfTheWeb = true;
    [ObservableProperty] private bool warnBeforeOpeningExecutables = true;
    [ObservableProperty] private bool pauseOnLowBattery;
    [ObservableProperty] private int lowBatteryThresholdPercent = 20;
    [ObservableProperty] private int meteredNetworkModeIndex;
    [ObservableProperty] private bool treatCurrentNetworkAsMetered;
    [ObservableProperty] private string dnsOverHttpsProvider = "Cloudflare";
    [ObservableProperty] private string customDnsOverHttpsEndpoint = "";
    [ObservableProperty] private int maxSyncBackupsToKeep = 2;
    [ObservableProperty] private string categoryExtensionRulesText = "";
    [ObservableProperty] private string browserIntegrationSummary = "";
    [ObservableProperty] private bool enableFamilyContentShield = true;
    [ObservableProperty] private bool blockMusicPlatforms;
    [ObservableProperty] private bool scanWithDefenderOnComplete = true;
    [ObservableProperty] private bool autoVerifyRemoteChecksumSidecar = true;
    [ObservableProperty] private bool prayerQuietModeEnabled;
    [ObservableProperty] private string prayerQuietWindowsText = "04:45-05:15, 12:00-12:30, 15:15-15:45, 18:00-18:30, 19:30-20:00";
    [ObservableProperty] private int postQueuePowerActionIndex;
    /// <summary>
    /// Never filled from settings. It is read only in SaveAsync when the initial settings hold a
    /// PIN hash.
    /// </summary>
    [ObservableProperty] private string parentalPinInput = "";
    /// <summary>
    /// If left blank, SaveAsync keeps the existing hash. Otherwise the hash of this value replaces
    /// it.
    /// </summary>
    [ObservableProperty] private string newParentalPinInput = "";
    [ObservableProperty] private string errorText = "";

    /// <summary>
    /// Raised only at the end of a save that succeeded. Validation failures and exceptions return
    /// before it.
    /// </summary>
    public event Action? Saved;

    public OptionsViewModel(DownloaderSettings settings, SettingsService service, Action<DownloaderSettings> changed)
    {
        _service = service;
        _settingsChanged = changed;
        _initialSettings = settings;

        // Synchronously populate all observable properties
        DefaultConnections = settings.DefaultConnections;
        // A null limit becomes an empty string. Invariant culture keeps the text parseable by the
        // invariant parse in SaveAsync.
        GlobalSpeedLimitKbps = settings.GlobalSpeedLimitKbps?.ToString(CultureInfo.InvariantCulture) ?? "";
        TemporaryDirectory = settings.TemporaryDirectory;
        MinimizeToTrayOnClose = settings.MinimizeToTrayOnClose;
        ClipboardMonitorEnabled = settings.ClipboardMonitorEnabled;
        ShowDropTargetOnStartup = settings.ShowDropTargetOnStartup;
        SynchronizationIntervalMinutes = settings.SynchronizationIntervalMinutes;
        AutoExtractZipOnComplete = settings.AutoExtractZipOnComplete;
        MaxZipEntries = settings.MaxZipEntries;
        // Integer division truncates, and the floor of 1 avoids a zero. For example 3,000,000
        // bytes shows as 2 MB, and 500,000 bytes shows as 1 MB, so saving without edits can change
        // the stored byte count.
        MaxZipUncompressedMb = Math.Max(1, settings.MaxZipUncompressedBytes / (1024L * 1024L));
        MaxZipCompressionRatio = settings.MaxZipCompressionRatio;
        PlaySoundOnComplete = settings.PlaySoundOnComplete;
        ProxyAddress = settings.ProxyAddress ?? "";
        ProxyUsername = settings.ProxyUsername ?? "";
        SmartSpeedLimitEnabled = settings.SmartSpeedLimitEnabled;
        SmartSpeedLimitKbps = settings.SmartSpeedLimitKbps;
        SmartSpeedStartHour = settings.SmartSpeedStartHour;
        SmartSpeedEndHour = settings.SmartSpeedEndHour;
        GenerateSha256SidecarOnComplete = settings.GenerateSha256SidecarOnComplete;
        EnableDnsOverHttps = settings.EnableDnsOverHttps;
        CompletionWebhookUrl = settings.CompletionWebhookUrl ?? "";
        WarnOnDuplicateDownloads = settings.WarnOnDuplicateDownloads;
        PauseOnMeteredNetwork = settings.PauseOnMeteredNetwork;
        // The enum becomes a list index; SaveAsync clamps it and casts it back.
        SubfolderOrganizationIndex = (int)settings.SubfolderOrganization;
        AllowHighConnectionCountUpTo32 = settings.AllowHighConnectionCountUpTo32;
        MaxConnectionsPerHost = settings.MaxConnectionsPerHost;
        ApplyMarkOfTheWeb = settings.ApplyMarkOfTheWeb;
        WarnBeforeOpeningExecutables = settings.WarnBeforeOpeningExecutables;
        PauseOnLowBattery = settings.PauseOnLowBattery;
        LowBatteryThresholdPercent = settings.LowBatteryThresholdPercent;
        MeteredNetworkModeIndex = (int)settings.MeteredNetworkMode;
        TreatCurrentNetworkAsMetered = settings.TreatCurrentNetworkAsMetered;
        DnsOverHttpsProvider = settings.DnsOverHttpsProvider;
        CustomDnsOverHttpsEndpoint = settings.CustomDnsOverHttpsEndpoint ?? "";
        MaxSyncBackupsToKeep = settings.MaxSyncBackupsToKeep;
        // Rules become editable text here and are parsed back with
        // CategoryRuleEngine.ParseRulesText on save.
        CategoryExtensionRulesText = CategoryRuleEngine.FormatRulesText(settings.CategoryExtensionRules);
        EnableFamilyContentShield = settings.EnableFamilyContentShield;
        BlockMusicPlatforms = settings.BlockMusicPlatforms;
        ScanWithDefenderOnComplete = settings.ScanWithDefenderOnComplete;
        AutoVerifyRemoteChecksumSidecar = settings.AutoVerifyRemoteChecksumSidecar;
        PrayerQuietModeEnabled = settings.PrayerQuietModeEnabled;
        // A null value falls back to the same default window list as the field initializer and
        // SaveAsync.
        PrayerQuietWindowsText = settings.PrayerQuietWindowsText ?? "04:45-05:15, 12:00-12:30, 15:15-15:45, 18:00-18:30, 19:30-20:00";
        PostQueuePowerActionIndex = (int)settings.PostQueuePowerAction;

        // Safe to call from the constructor because the method catches every exception itself.
        RefreshBrowserIntegrationSummary();
    }

    public void RefreshBrowserIntegrationSummary()
    {
        try
        {
            // One status per inspected browser. Only the last space-separated word of each name is
            // shown, so "Foo Bar" becomes "Bar: ✓" when its native host is registered, or "Bar: ✗"
            // when not.
            var statuses = BrowserIntegrationService.InspectBrowsers();
            var summaryBits = statuses.Select(s =>
                s.BrowserName.Split(' ').Last() + ": " + (s.IsNativeHostRegistered ? "✓" : "✗"));

            // A null handshake means no contact has been recorded, and the ping part is left out.
            var handshake = BrowserIntegrationService.ReadHandshakeStatus();
            var handshakeStr = handshake != null
                ? $" | Last Ping: {handshake.LastContactUtc.ToLocalTime():HH:mm:ss}"
                : "";

            // Statuses are joined with " · ", followed by the optional ping time and the first
            // eight characters of the ID literal.
            BrowserIntegrationSummary = $"{string.Join(" · ", summaryBits)}{handshakeStr} (ID: {"YOUR_EXTENSION_ID"[0..8]}…)";
        }
        catch { BrowserIntegrationSummary = "ID: YOUR_EXTENSION_ID"; }
    }

    [RelayCommand]
    private void RepairBrowserIntegration()
    {
        try
        {
            // The native host executable is expected next to the application in its base
            // directory.
            var host = Path.Combine(AppContext.BaseDirectory, "LanmeTro.Downloader.BrowserHost.exe");
            var result = BrowserIntegrationService.RegisterAllBrowsers(host);
            // Refreshed before ErrorText is set, so the ✓/✗ marks reflect the registry state after
            // the attempt even when it failed.
            RefreshBrowserIntegrationSummary();
            // Success clears the error. A failure without a message falls back to the localized
            // "Error" string.
            ErrorText = result.Success ? "" : string.IsNullOrWhiteSpace(result.ErrorMessage) ? LocalizationManager.Instance["Error"] : result.ErrorMessage;
        }
        catch (Exception ex) { ErrorText = ex.Message; }
    }

    [RelayCommand]
    private void OpenExtensionFolder()
    {
        try
        {
            // Candidates are tried in order: beside the executable, then two and five directory
            // levels up. The first one that exists wins, and the base directory is the fallback.
            var folder = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "browser-extension"),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "browser-extension")),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "browser-extension"))
            }.FirstOrDefault(Directory.Exists) ?? AppContext.BaseDirectory;
            // The path is quoted so a folder with spaces reaches explorer.exe as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
        }
        catch (Exception ex) { ErrorText = ex.Message; }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Every exception below ends in ErrorText. In that case Saved is not raised and the
        // callback does not run.
        try
        {
            // Verify the parental PIN if one is set
            if (!string.IsNullOrWhiteSpace(_initialSettings.ParentalControlPinHash))
            {
                // The entered PIN is checked against the hash loaded at construction. When no hash
                // exists, this check is skipped and anyone can save or set a first PIN.
                if (!FamilyAndShariaGuardService.VerifyParentalPin(ParentalPinInput, _initialSettings.ParentalControlPinHash))
                {
                    ErrorText = LocalizationManager.Instance.Language == "ar"
                        ? "رمز القفل الأبوي غير صحيح. يرجى إدخال الرمز الحالي لحفظ التغييرات."
                        : "Invalid Parental Control PIN. Please enter the current PIN to save changes.";
                    return;
                }
            }

            // Compute hash where user changed pin
            var newHash = !string.IsNullOrWhiteSpace(NewParentalPinInput)
                ? FamilyAndShariaGuardService.HashParentalPin(NewParentalPinInput)
                : _initialSettings.ParentalControlPinHash;

            // Parsing uses invariant culture with NumberStyles.Integer. "512" gives 512 and an
            // empty field gives null, which means no global limit. "abc" also gives null, but the
            // next check turns it into an error. A leading sign is allowed, so "-5" parses as -5.
            int? limit = int.TryParse(GlobalSpeedLimitKbps, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
            if (limit is null && !string.IsNullOrWhiteSpace(GlobalSpeedLimitKbps))
            {
                ErrorText = LocalizationManager.Instance["InvalidSpeedLimit"];
                return;
            }

            // Starts from the initial record so fields not on this form are kept. Values are
            // clamped rather than rejected: zip entries to 10–100000, compression ratio to
            // 2–10000, hours to 0–23, battery threshold to 5–95. The smart speed limit has a floor
            // of 16, and backups a floor of 1. Connections per host are capped at 16, or 32 when
            // the high-count option is set, so 24 becomes 16 without it. Megabytes become bytes,
            // so 2048 gives 2,147,483,648. Blank strings become null after trimming, except the
            // DNS provider and quiet windows, which fall back to defaults.
            var settings = _initialSettings with
            {
                DefaultConnections = DefaultConnections,
                GlobalSpeedLimitKbps = limit,
                TemporaryDirectory = TemporaryDirectory,
                MinimizeToTrayOnClose = MinimizeToTrayOnClose,
                ClipboardMonitorEnabled = ClipboardMonitorEnabled,
                ShowDropTargetOnStartup = ShowDropTargetOnStartup,
                SynchronizationIntervalMinutes = SynchronizationIntervalMinutes,
                AutoExtractZipOnComplete = AutoExtractZipOnComplete,
                MaxZipEntries = Math.Clamp(MaxZipEntries, 10, 100000),
                MaxZipUncompressedBytes = Math.Max(1, MaxZipUncompressedMb) * 1024L * 1024L,
                MaxZipCompressionRatio = Math.Clamp(MaxZipCompressionRatio, 2.0, 10000.0),
                PlaySoundOnComplete = PlaySoundOnComplete,
                ProxyAddress = string.IsNullOrWhiteSpace(ProxyAddress) ? null : ProxyAddress.Trim(),
                ProxyUsername = string.IsNullOrWhiteSpace(ProxyUsername) ? null : ProxyUsername.Trim(),
                SmartSpeedLimitEnabled = SmartSpeedLimitEnabled,
                SmartSpeedLimitKbps = Math.Max(16, SmartSpeedLimitKbps),
                SmartSpeedStartHour = Math.Clamp(SmartSpeedStartHour, 0, 23),
                SmartSpeedEndHour = Math.Clamp(SmartSpeedEndHour, 0, 23),
                GenerateSha256SidecarOnComplete = GenerateSha256SidecarOnComplete,
                EnableDnsOverHttps = EnableDnsOverHttps,
                CompletionWebhookUrl = string.IsNullOrWhiteSpace(CompletionWebhookUrl) ? null : CompletionWebhookUrl.Trim(),
                WarnOnDuplicateDownloads = WarnOnDuplicateDownloads,
                PauseOnMeteredNetwork = PauseOnMeteredNetwork,
                SubfolderOrganization = (SubfolderOrganizationMode)Math.Clamp(SubfolderOrganizationIndex, 0, 2),
                AllowHighConnectionCountUpTo32 = AllowHighConnectionCountUpTo32,
                MaxConnectionsPerHost = Math.Clamp(MaxConnectionsPerHost, 1, AllowHighConnectionCountUpTo32 ? 32 : 16),
                ApplyMarkOfTheWeb = ApplyMarkOfTheWeb,
                WarnBeforeOpeningExecutables = WarnBeforeOpeningExecutables,
                PauseOnLowBattery = PauseOnLowBattery,
                LowBatteryThresholdPercent = Math.Clamp(LowBatteryThresholdPercent, 5, 95),
                MeteredNetworkMode = (MeteredNetworkBehaviorMode)Math.Clamp(MeteredNetworkModeIndex, 0, 1),
                TreatCurrentNetworkAsMetered = TreatCurrentNetworkAsMetered,
                DnsOverHttpsProvider = string.IsNullOrWhiteSpace(DnsOverHttpsProvider) ? "Cloudflare" : DnsOverHttpsProvider.Trim(),
                CustomDnsOverHttpsEndpoint = string.IsNullOrWhiteSpace(CustomDnsOverHttpsEndpoint) ? null : CustomDnsOverHttpsEndpoint.Trim(),
                MaxSyncBackupsToKeep = Math.Max(1, MaxSyncBackupsToKeep),
                CategoryExtensionRules = CategoryRuleEngine.ParseRulesText(CategoryExtensionRulesText),
                EnableFamilyContentShield = EnableFamilyContentShield,
                BlockMusicPlatforms = BlockMusicPlatforms,
                ScanWithDefenderOnComplete = ScanWithDefenderOnComplete,
                AutoVerifyRemoteChecksumSidecar = AutoVerifyRemoteChecksumSidecar,
                PrayerQuietModeEnabled = PrayerQuietModeEnabled,
                PrayerQuietWindowsText = string.IsNullOrWhiteSpace(PrayerQuietWindowsText) ? "04:45-05:15, 12:00-12:30, 15:15-15:45, 18:00-18:30, 19:30-20:00" : PrayerQuietWindowsText.Trim(),
                PostQueuePowerAction = (PostDownloadPowerAction)Math.Clamp(PostQueuePowerActionIndex, 0, 4),
                ParentalControlPinHash = newHash
            };

            // The record is written before any in-memory state changes, so a failed write leaves
            // the guard flags and the app's settings as they were.
            await _service.SaveAsync(settings);

            // Synchronize dynamic static guard mode immediately
            SecurityValidator.FamilyContentShieldEnabled = settings.EnableFamilyContentShield;
            // These static flags are set right after the save, without waiting for the change
            // callback to run.
            SecurityValidator.BlockMusicPlatformsEnabled = settings.BlockMusicPlatforms;
            _settingsChanged(settings);
            // Clears any earlier validation message once the save has gone through.
            ErrorText = "";
            // Raised last, after persistence and propagation, so handlers see the settings already
            // in effect.
            Saved?.Invoke();
        }
        catch (Exception ex) { ErrorText = ex.Message; }
    }
}
