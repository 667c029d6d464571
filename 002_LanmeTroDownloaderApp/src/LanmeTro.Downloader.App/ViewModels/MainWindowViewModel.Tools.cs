/*
 * Commands for checking a downloaded file, verifying a checksum manifest, switching the theme, and
 * importing or exporting transfer lists, plus the handlers that keep per-item subscriptions, the
 * speed history and derived texts in step with the Items collection. Settings changes go through
 * ApplySettings, which hands the effective speed limit to the engine and the interval to the
 * synchronization timer before raising SettingsChanged; the caller then saves the settings. The
 * synchronization check runs on each timer tick, guarded by a one-permit semaphore. For each
 * completed download in the sync queue it probes the server, and when the metadata has changed it
 * moves the old file to a timestamped backup. It then reassigns the old record to "Main queue" and
 * adds and processes a fresh queued record at the original path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Shell;
using System.Windows.Threading;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.App.Services;
using LanmeTro.Downloader.App.Views;
using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    [RelayCommand]
    private async Task VerifySelectedAsync()
    {
        // With a dialog service but no selection the message is shown; with no dialog service the
        // command returns without any feedback.
        if (SelectedItem == null || _dialogs == null)
        {
            _dialogs?.ShowMessage(LocalizationManager.Instance["SelectDownload"]);
            return;
        }

        // Checking existence first gives a specific message with the path instead of an exception
        // from the hashing step.
        if (!File.Exists(SelectedItem.SavePath))
        {
            _dialogs.ShowMessage(string.Format(LocalizationManager.Instance["FileNotFoundOnDisk"], SelectedItem.SavePath));
            return;
        }

        try
        {
            StatusText = LocalizationManager.Instance["ComputingSecurityChecksums"];

            // The three checks are awaited one after another on the same path; an exception from
            // any of them skips the rest and is shown as a message by the outer catch.
            var hashReport = await FileIntegrityVerifier.ComputeHashesAsync(SelectedItem.SavePath);
            var sigReport = await FileSignatureInspector.InspectFileAsync(SelectedItem.SavePath);
            var defenderReport = await FileIntegrityVerifier.TryScanWithWindowsDefenderAsync(SelectedItem.SavePath);

            // Auto-copy SHA-256 to Clipboard for immediate use
            try
            {
                Clipboard.SetText(hashReport.Sha256Hex);
            }
            catch
            {
                // Clipboard access can fail during quick consecutive operations; safely ignore
            }

            // Three outcomes: scanner absent gives "Skipped", scanner present and Clean gives
            // "CLEAN", otherwise "WARNING" with the scanner's exit code.
            string defenderLine = defenderReport.ScannerAvailable
                ? (defenderReport.Clean ? "Windows Defender Scan: CLEAN (0 threats)" : $"Windows Defender Scan: WARNING (ExitCode {defenderReport.ExitCode})")
                : "Windows Defender Scan: Skipped (MpCmdRun not present)";

            // The warning paragraph is added only when the inspector flags a spoofed extension;
            // otherwise the report ends at the Defender line.
            string securityWarningLine = sigReport.IsSpoofedExtension
                ? $"\n\n⚠️ {sigReport.SecurityWarning}"
                : "";

            // The status bar shows only the first 16 hex characters of the SHA-256, then an
            // ellipsis and the detected format.
            StatusText = $"Verified SHA-256: {hashReport.Sha256Hex[..16]}... · {sigReport.DetectedFormat}";

            string report = $"File Integrity & Security Report — LanmeTro\n\n" +
                            $"File: {SelectedItem.FileName}\n" +
                            $"Size: {DownloadItemViewModel.FormatBytes(hashReport.FileSizeBytes)} ({hashReport.FileSizeBytes:N0} bytes)\n" +
                            $"Detected Format (Magic Bytes): {sigReport.DetectedFormat} ({sigReport.DetectedMimeType})\n\n" +
                            $"SHA-256 (copied to clipboard):\n{hashReport.Sha256Hex}\n\n" +
                            $"SHA-512:\n{hashReport.Sha512Hex}\n\n" +
                            $"MD5:\n{hashReport.Md5Hex}\n\n" +
                            $"{defenderLine}{securityWarningLine}";

            _dialogs.ShowMessage(report);
        }
        catch (Exception ex)
        {
            _dialogs.ShowMessage(ex.Message);
        }
    }

    [RelayCommand]
    private async Task VerifyChecksumFileAsync()
    {
        if (_dialogs == null) return;

        // A cancelled picker, a blank path or a file that no longer exists ends the command
        // silently.
        string? manifestPath = _dialogs.PromptOpenChecksumManifestFile();
        if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath)) return;

        try
        {
            StatusText = LocalizationManager.Instance["VerifyingChecksumManifest"];
            ChecksumManifestReport manifestReport = await FileIntegrityVerifier.VerifyChecksumManifestFileAsync(manifestPath);

            // Only the first 20 entries are listed, while the header counts cover all entries; a
            // manifest with 50 entries shows "Total Entries: 50" above 20 lines. Missing is tested
            // before the match, so an absent file is never reported as a mismatch.
            var lines = manifestReport.Items.Take(20).Select(item =>
            {
                if (!item.ExistsOnDisk)
                {
                    return $"[MISSING] {item.FileName}";
                }
                return item.IsMatch ? $"[OK ✓] {item.FileName}" : $"[MISMATCH ✗] {item.FileName}";
            });

            StatusText = $"Checksum file verified: {manifestReport.PassedCount}/{manifestReport.TotalEntries} passed.";
            _dialogs.ShowMessage(
                $"Batch Checksum Verification Report — LanmeTro\n\n" +
                $"Manifest: {Path.GetFileName(manifestPath)}\n" +
                $"Total Entries: {manifestReport.TotalEntries} · Passed: {manifestReport.PassedCount} · Failed: {manifestReport.FailedCount} · Missing: {manifestReport.MissingCount}\n\n" +
                string.Join("\n", lines));
        }
        catch (Exception ex)
        {
            _dialogs.ShowMessage(ex.Message);
        }
    }

    [RelayCommand]
    private async Task ToggleThemeAsync()
    {
        // The new settings are applied in memory and the brushes are swapped before saving, so a
        // failed save leaves the new theme active and only reports the error in the status bar.
        bool newDarkState = !Settings.DarkThemeEnabled;
        DownloaderSettings updatedSettings = Settings with { DarkThemeEnabled = newDarkState };
        ApplySettings(updatedSettings);
        ApplyThemeResources(newDarkState);

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so StatusText in the catch is set on
            // the dispatcher.
            await _settingsService.SaveAsync(Settings).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
    }

    public static void ApplyThemeResources(bool dark)
    {
        // Without a running application or its resource dictionary the method returns and no brush
        // changes.
        if (System.Windows.Application.Current?.Resources is not { } resources) return;

        // Both branches assign the same ten keys, so each toggle replaces every themed brush with
        // a new instance.
        if (dark)
        {
            resources["AppWindowBackgroundBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 31, 30));
            resources["AppSurfaceBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 40, 38));
            resources["AppAltSurfaceBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(33, 34, 32));
            resources["AppMenuBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 40, 38));
            resources["AppBorderBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(62, 64, 61));
            resources["AppPrimaryTextBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 246, 245));
            resources["AppSecondaryTextBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(166, 168, 165));
            resources["AppSelectedBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(58, 60, 57));
            resources["AppHoverBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 53, 50));
            resources["AppCardBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 48, 45));
        }
        else
        {
            resources["AppWindowBackgroundBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 245, 244));
            resources["AppSurfaceBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            resources["AppAltSurfaceBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(236, 238, 237));
            resources["AppMenuBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            resources["AppBorderBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(210, 213, 210));
            resources["AppPrimaryTextBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 35, 33));
            resources["AppSecondaryTextBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(80, 81, 79));
            resources["AppSelectedBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 227, 224));
            resources["AppHoverBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(236, 239, 238));
            resources["AppCardBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 249, 248));
        }

        // The brand brushes are the same in both themes and are reassigned on every call.
        resources["BrandBlue"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(36, 123, 160));
        resources["BrandTeal"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(112, 193, 179));
        resources["BrandWarning"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(242, 95, 92));
        resources["BrandGold"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 224, 102));
        resources["BrandNavy"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 40, 38));
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        if (_dialogs == null)
        {
            return;
        }

        // A cancelled picker or a missing file returns silently; the import itself and its error
        // handling happen in ImportEf2TransfersFromPathAsync.
        string? filePath = _dialogs.PromptOpenTransferFile();
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return;
        }

        await ImportEf2TransfersFromPathAsync(filePath).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        if (_dialogs == null)
        {
            return;
        }

        // An empty list gets a message before any save dialog is shown.
        if (Items.Count == 0)
        {
            _dialogs.ShowMessage(LocalizationManager.Instance["NoData"]);
            return;
        }

        string? filePath = _dialogs.PromptSaveTransferFile();
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        try
        {
            // The projection is lazy and runs when the serializer enumerates it. Only Referer and
            // User-Agent are carried over from RequestHeaders; a missing key leaves the value
            // null, and a blank description becomes null.
            var items = (Items ?? new ObservableCollection<DownloadItemViewModel>())
                .Where(x => x != null)
                .Select(x =>
                {
                    string? referer = null;
                    string? userAgent = null;
                    if (x.RequestHeaders != null)
                    {
                        x.RequestHeaders.TryGetValue("Referer", out referer);
                        x.RequestHeaders.TryGetValue("User-Agent", out userAgent);
                    }
                    return new Ef2TransferItem(x.Url, referer, userAgent, string.IsNullOrWhiteSpace(x.Description) ? null : x.Description);
                });

            // A path ending in ".txt" in any case, such as "list.TXT", gets the plain text list;
            // every other extension gets the EF2 format.
            string content = filePath.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
                ? Ef2TransferListSerializer.SerializeTextList(items)
                : Ef2TransferListSerializer.SerializeEf2(items);

            await File.WriteAllTextAsync(filePath, content).ConfigureAwait(true);
            // The reported count is the whole Items collection, not the filtered view.
            StatusText = $"Exported {Items?.Count ?? 0} download(s).";
        }
        catch (Exception ex)
        {
            _dialogs.ShowMessage(ex.Message);
        }
    }

    private void Items_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Removed items are unsubscribed before added items are subscribed, so an item present in
        // both lists, as in a replace, ends with exactly one subscription.
        if (e.OldItems != null)
        {
            foreach (DownloadItemViewModel item in e.OldItems)
                item.PropertyChanged -= DownloadItem_PropertyChanged;
        }
        if (e.NewItems != null)
        {
            foreach (DownloadItemViewModel item in e.NewItems)
                item.PropertyChanged += DownloadItem_PropertyChanged;
        }

        // Refreshing reapplies the tree filter and search to the changed collection.
        DownloadsView.Refresh();
        OnPropertyChanged(nameof(ItemCountText));
        OnPropertyChanged(nameof(TotalSpeedText));
    }

    private void DownloadItem_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only speed and progress changes are handled; every other property change returns early.
        bool isStatsProperty =
            string.Equals(e.PropertyName, nameof(DownloadItemViewModel.CurrentSpeedBytesPerSecond), StringComparison.Ordinal) ||
            string.Equals(e.PropertyName, nameof(DownloadItemViewModel.ProgressValue), StringComparison.Ordinal);

        if (!isStatsProperty) return;

        // A speed sample is added only on speed changes. Each sample is the sum of every item's
        // current speed at that moment.
        if (string.Equals(e.PropertyName, nameof(DownloadItemViewModel.CurrentSpeedBytesPerSecond), StringComparison.Ordinal))
        {
            long aggregatedSpeedBps = (Items ?? new ObservableCollection<DownloadItemViewModel>())
                .Where(x => x != null)
                .Sum(x => x.CurrentSpeedBytesPerSecond);

            GlobalSpeedHistory.Add(aggregatedSpeedBps);
            // The history keeps the newest 36 samples; adding a 37th removes the sample at index
            // 0.
            while (GlobalSpeedHistory.Count > 36)
            {
                GlobalSpeedHistory.RemoveAt(0);
            }
        }

        // Speed and progress changes both raise these four notifications, so the totals, tray text
        // and taskbar progress follow either.
        OnPropertyChanged(nameof(TotalSpeedText));
        OnPropertyChanged(nameof(TrayTooltipText));
        OnPropertyChanged(nameof(TaskbarProgressState));
        OnPropertyChanged(nameof(TaskbarProgressValue));
    }

    /// <summary>
    /// These three methods only raise their events; with no subscriber nothing happens.
    /// </summary>
    public void RequestScheduler()
    {
        SchedulerRequested?.Invoke();
    }

    public void RequestDropTarget()
    {
        DropTargetRequested?.Invoke();
    }

    public void RequestExit()
    {
        ExitRequested?.Invoke();
    }

    public void UpdateQueueConcurrency(string queueName, int maxSimultaneous)
    {
        _queueManager.SetMaxSimultaneous(queueName, maxSimultaneous);
    }

    public async Task RefreshQueuesAsync()
    {
        await RefreshCategoryTreeAsync().ConfigureAwait(true);
    }

    public async Task ToggleGlobalSpeedLimiterAsync()
    {
        int? currentLimit = Settings.GlobalSpeedLimitKbps;
        // Any set limit, for example 512, turns limiting off (null); no limit turns it on at 256
        // kbps.
        int? nextLimit = currentLimit.HasValue ? null : 256;
        ApplySettings(Settings with { GlobalSpeedLimitKbps = nextLimit });

        try
        {
            // The new limit is already applied to the engine; a save failure only shows in the
            // status bar.
            await _settingsService.SaveAsync(Settings!).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
    }

    private void ApplySettings(DownloaderSettings settings)
    {
        Settings = settings;
        // The engine gets the limit BandwidthAnalyticsService derives from the settings and the
        // current local time, not the raw GlobalSpeedLimitKbps.
        _engine.UpdateGlobalSpeedLimit(BandwidthAnalyticsService.GetEffectiveSpeedLimitKbps(settings, DateTime.Now));
        if (_synchronizationTimer != null)
        {
            _synchronizationTimer.Interval = TimeSpan.FromMinutes(settings.SynchronizationIntervalMinutes);
        }
        // The event is raised last, so handlers see the new Settings and the updated timer.
        SettingsChanged?.Invoke();
    }

    private string GetSelectedQueueName()
    {
        // A selected item wins. Otherwise a "queue:" filter gives its suffix, such as
        // "queue:Nightly" giving "Nightly", and any other filter gives "Main queue".
        if (SelectedItem != null)
        {
            return SelectedItem.QueueName;
        }

        if (!_selectedFilter.StartsWith("queue:", StringComparison.Ordinal))
        {
            return "Main queue";
        }

        return _selectedFilter[6..];
    }

    /// <summary>Returns true when the filename extension is listed in monitored extensions.</summary>
    private bool IsMonitoredExtension(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension)) return false;
        string ext = extension.TrimStart('.');
        string? monitored = Settings?.MonitoredExtensions;
        if (string.IsNullOrWhiteSpace(monitored)) return false;
        // A null separator array splits on whitespace. Leading dots are stripped from both sides,
        // and a trailing "*" makes a case-insensitive prefix match: ".mp*" matches "mp4" and
        // "MP3", while "zip" matches only "zip".
        return monitored.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Any(pattern =>
            {
                string p = pattern.TrimStart('.');
                if (p.EndsWith('*'))
                    return ext.StartsWith(p[..^1], StringComparison.OrdinalIgnoreCase);
                return ext.Equals(p, StringComparison.OrdinalIgnoreCase);
            });
    }

    /// <summary>
    /// The handler is async void, so the catch keeps an exception from the check from propagating
    /// out of the tick handler onto the dispatcher.
    /// </summary>
    private async void SynchronizationTimer_Tick(object? sender, EventArgs e)
    {
        try
        {
            await CheckSynchronizationQueueAsync().ConfigureAwait(true);
        }
        catch (Exception)
        {
            // Background check errors are suppressed to not interrupt the UI.
        }
    }

    public async Task CheckSynchronizationQueueAsync()
    {
        // WaitAsync(0) fails at once while another check holds the gate, so overlapping ticks or
        // calls are skipped, not queued. Both early returns happen before the gate is acquired and
        // so never reach the finally that releases it.
        if (_dialogs == null || !await _syncGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            var queues = await _repository.GetQueuesAsync();
            // Only the first queue flagged IsSync is checked.
            QueueEntity? syncQueue = queues.FirstOrDefault(x => x.IsSync);
            if (syncQueue == null) return;

            var queueItems = await _repository.GetQueueDownloadsAsync(syncQueue.Name);
            foreach (DownloadItemEntity previous in queueItems)
            {
                // Status is stored as the enum name text and compared case-insensitively; only
                // completed downloads are checked.
                if (!previous.Status.Equals(StoredDownloadStatus.Completed.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Entries whose stored URL is not absolute or fails the security check are skipped
                // silently.
                if (!Uri.TryCreate(previous.Url, UriKind.Absolute, out Uri? uri) ||
                    !SecurityValidator.IsEthicalAndAuthorizedUri(uri, out string validationError))
                {
                    continue;
                }

                string targetPath = previous.SavePath;
                bool fileExists = File.Exists(targetPath);

                FileProbeResult current;
                try
                {
                    // A probe that throws sets the status text and moves on to the next entry; a
                    // probe that reports failure is skipped silently.
                    current = await _probe.InspectHeadAsync(new Uri(previous.Url), BuildRequestHeaders(previous));
                }
                catch (Exception ex)
                {
                    StatusText = ex.Message;
                    continue;
                }

                if (!current.Succeeded)
                {
                    continue;
                }

                // With no local file and no size, ETag or Last-Modified from the server there is
                // nothing to build the fresh record's metadata from, so the entry is skipped.
                if (!fileExists &&
                    current.Size is null &&
                    current.ETag is null &&
                    current.LastModified is null)
                {
                    continue;
                }

                SyncMetadataComparisonResult metadata = SyncMetadataComparer.Compare(
                    new SyncMetadata(previous.ETag, previous.LastModified, previous.TotalBytes),
                    new SyncMetadata(current.ETag, current.LastModified, current.Size));

                // With the file present, only a HasChanged of true goes on; false or null skips.
                // With the file absent, the entry goes on whatever the comparison says, so a
                // deleted file is fetched again.
                if (fileExists && metadata.HasChanged is not true)
                {
                    continue;
                }

                // When no file exists there is nothing to move, so the old record keeps the
                // original path while it is moved to "Main queue".
                string backupPath = fileExists ? CreateBackupPath(targetPath) : targetPath;
                bool movedBackup = false;

                try
                {
                    if (fileExists)
                    {
                        File.Move(targetPath, backupPath);
                        movedBackup = true;
                    }

                    // The old record is moved to "Main queue" with the backup path in the
                    // repository and in its view model, so the sync queue is left with only the
                    // fresh record.
                    await _repository.UpdateDownloadDetailsAsync(previous.Id, previous.Category, previous.Description ?? "", "Main queue", backupPath);

                    DownloadItemViewModel? mainViewModel = Items.FirstOrDefault(x => x.Id == previous.Id);
                    if (mainViewModel is not null)
                    {
                        mainViewModel.QueueName = "Main queue";
                        mainViewModel.SavePath = backupPath;
                    }

                    // The fresh record keeps the old URL, headers, category and description but
                    // takes size, range support, ETag and Last-Modified from this probe, so the
                    // next check compares against this version. Its temporary folder is named from
                    // the file's base name and the new Guid in "N" form.
                    var newId = Guid.NewGuid();
                    var fresh = new DownloadItemEntity
                    {
                        Id = newId,
                        Url = previous.Url,
                        Referer = previous.Referer,
                        UserAgent = previous.UserAgent,
                        SavePath = targetPath,
                        TempFolder = Path.Combine(Settings.TemporaryDirectory, $"{Path.GetFileNameWithoutExtension(targetPath)}_{newId:N}"),
                        Category = previous.Category,
                        QueueName = syncQueue.Name,
                        Description = previous.Description,
                        TotalBytes = current.Size,
                        ResumeCapability = current.SupportsRanges,
                        MaxConnections = Settings.DefaultConnections,
                        ETag = current.ETag,
                        LastModified = current.LastModified,
                        Status = StoredDownloadStatus.Queued.ToString()
                    };

                    await _repository.AddAsync(fresh);

                    var freshViewModel = new DownloadItemViewModel(fresh)
                    {
                        RequestHeaders = BuildRequestHeaders(previous)
                    };

                    // The fresh item goes to the top of the list and is selected; awaiting
                    // ProcessAsync handles the entries of one check one at a time.
                    Items.Insert(0, freshViewModel);
                    SelectedItem = freshViewModel;

                    await ProcessAsync(freshViewModel).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    // The file is moved back only when it was moved, the backup still exists and
                    // nothing occupies the original path; the old record then returns to the sync
                    // queue with its original path in the repository and in the view model.
                    if (movedBackup && File.Exists(backupPath) && !File.Exists(targetPath))
                    {
                        try
                        {
                            File.Move(backupPath, targetPath);
                            await _repository.UpdateDownloadDetailsAsync(previous.Id, previous.Category, previous.Description ?? "", syncQueue.Name, targetPath);

                            DownloadItemViewModel? mainViewModel = Items.FirstOrDefault(x => x.Id == previous.Id);
                            if (mainViewModel is not null)
                            {
                                mainViewModel.QueueName = syncQueue.Name;
                                mainViewModel.SavePath = targetPath;
                            }
                        }
                        catch
                        {
                            // Best effort rollback.
                        }
                    }

                    // The original error reaches the status bar whether or not the rollback
                    // succeeded.
                    StatusText = ex.Message;
                }
            }
        }
        finally
        {
            _syncGate.Release();
        }
    }

    private static IReadOnlyDictionary<string, string>? BuildRequestHeaders(DownloadItemEntity item)
    {
        // Keys compare case-insensitively, and a blank Referer or User-Agent is left out.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(item.Referer))
        {
            headers["Referer"] = item.Referer;
        }

        if (!string.IsNullOrWhiteSpace(item.UserAgent))
        {
            headers["User-Agent"] = item.UserAgent;
        }

        // Null stands for "no extra headers" when neither value is set.
        return headers.Count == 0 ? null : headers;
    }

    private static string CreateBackupPath(string path)
    {
        string directory = Path.GetDirectoryName(path)!;
        string baseName = Path.GetFileNameWithoutExtension(path);
        string extension = Path.GetExtension(path);
        // The backup sits next to the file as "name.backup-<timestamp>.ext", with the local time
        // to the second.
        string candidate = Path.Combine(directory, $"{baseName}.backup-{DateTime.Now:yyyyMMdd-HHmmss}{extension}");
        int counter = 1;

        // On a collision a counter is appended, "-1", "-2" and so on; the timestamp is read again
        // on each try.
        while (File.Exists(candidate))
        {
            candidate = Path.Combine(directory, $"{baseName}.backup-{DateTime.Now:yyyyMMdd-HHmmss}-{counter}{extension}");
            counter++;
        }

        return candidate;
    }
}
