/*
 * Runs one download item from start to finish: it checks battery, metered network and free disk
 * space, then starts an HTTP or torrent transfer within its queue's concurrency limit and runs
 * post-download steps. ProcessAsync registers a cancellation source in _active under the item's
 * Id, so a second call for the same item returns at once. The source is also wired into the
 * progress dialog's pause, cancel and resume actions. Completion steps add " · "-separated notes
 * to one status string, and the finally block releases the queue slot and the _active entry so the
 * item can be resumed.
 */
using System.IO;
using System.Threading;
using System.Windows;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.Data;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private async Task ProcessAsync(DownloadItemViewModel item, CancellationToken externalToken = default, ProgressDialogViewModel? progressVm = null)
    {
        // Returns without touching the item's status when the view model is shutting down, when
        // this Id already has a run in _active (for example a Resume clicked before the previous
        // run's finally removed it), or when no dialog service is set.
        if (_shuttingDown || _active.ContainsKey(item.Id) || _dialogs is null)
        {
            return;
        }

        // Battery Guard
        if (Settings.PauseOnLowBattery && BatteryPowerMonitor.ShouldPauseForLowBattery(Settings.PauseOnLowBattery, Settings.LowBatteryThresholdPercent, out var batteryStatus))
        {
            // The guard returns before any state is registered, so no cleanup is needed. Declining
            // the prompt leaves the item "Paused" rather than "Error", so it can be started again
            // later.
            if (!_dialogs.Confirm(string.Format(LocalizationManager.Instance["LowBatteryWarningPrompt"], batteryStatus.BatteryPercent, Settings.LowBatteryThresholdPercent)))
            {
                item.Status = "Paused";
                StatusText = LocalizationManager.Instance["Paused"];
                return;
            }
        }

        // Metered Network Guard
        var netAssess = NetworkCostMonitor.AssessCurrentNetwork(Settings.TreatCurrentNetworkAsMetered);
        if (Settings.PauseOnMeteredNetwork && netAssess.IsMeteredOrHotspotLikely)
        {
            // In Pause mode a metered or hotspot-like network pauses the item without asking. Any
            // other mode asks first and pauses only if the user declines.
            if (Settings.MeteredNetworkMode == MeteredNetworkBehaviorMode.Pause)
            {
                item.Status = "Paused";
                StatusText = LocalizationManager.Instance["Paused"];
                return;
            }
            else if (!_dialogs.Confirm(string.Format(LocalizationManager.Instance["MeteredNetworkWarningPrompt"], netAssess.ActiveInterfaceName, item.FileName)))
            {
                item.Status = "Paused";
                StatusText = LocalizationManager.Instance["Paused"];
                return;
            }
        }

        // Pre-flight Disk Space Guard
        if (item.TotalBytes is > 0)
        {
            // The check runs only when the size is known and positive. Torrent status comes from
            // either the item flag or the URL, so a URL that only parses as a torrent source is
            // still checked as one.
            var isTorrent = item.IsTorrent || TorrentParser.IsTorrentSource(item.Url);
            // Clamped at zero so an over-reported DownloadedBytes cannot produce a negative
            // request. For example, 1,000 total with 400 downloaded asks for 600 more bytes; 1,000
            // with 1,200 downloaded asks for 0.
            var remainingBytes = Math.Max(0L, item.TotalBytes.Value - item.DownloadedBytes);
            var diskCheck = DiskSpaceValidator.CheckDownloadDiskSpace(item.SavePath, remainingBytes, Settings.TemporaryDirectory, isTorrent, DiskSpaceValidator.DefaultSafetyMarginBytes);
            if (!diskCheck.IsSufficient)
            {
                var warnMsg = string.Format(
                    LocalizationManager.Instance["InsufficientDiskSpaceWarning"],
                    item.FileName,
                    DownloadItemViewModel.FormatBytes(diskCheck.RequiredBytes),
                    DownloadItemViewModel.FormatBytes(diskCheck.TargetDriveFreeBytes)
                );
                // An insufficient-space result is treated as an error, not a pause, and is shown
                // both as a dialog and in the status bar.
                _dialogs.ShowMessage(warnMsg);
                item.Status = "Error";
                StatusText = warnMsg;
                return;
            }
        }

        var host = Uri.TryCreate(item.Url, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Host)
            ? uri.Host
            : "bittorrent";
        // A remembered limit is applied only when the item has no limit of its own, and zero or
        // negative stored values are ignored.
        if (item.SpeedLimitKbps is null && Settings.ServerSpeedLimits.TryGetValue(host, out var rememberedLimit) && rememberedLimit > 0)
        {
            item.SpeedLimitKbps = rememberedLimit;
        }

        // Linking to the external token means cancelling either the caller's token or this source
        // stops the run. Storing it in _active before the first await is what makes the duplicate
        // check at the top reject concurrent starts.
        var cts = externalToken.CanBeCanceled
            ? CancellationTokenSource.CreateLinkedTokenSource(externalToken)
            : new CancellationTokenSource();
        _active[item.Id] = cts;
        OnPropertyChanged(nameof(TaskbarProgressState));
        OnPropertyChanged(nameof(TaskbarProgressValue));
        // The effective global limit depends on the current time, so it is recomputed on every
        // start and pushed to both engines.
        _engine.UpdateGlobalSpeedLimit(BandwidthAnalyticsService.GetEffectiveSpeedLimitKbps(Settings, DateTime.Now));

        if (_torrentEngine is not null)
        {
            _torrentEngine.UpdateGlobalSpeedLimit(
                BandwidthAnalyticsService.GetEffectiveSpeedLimitKbps(Settings, DateTime.Now));
        }
        IDisposable? leaseDisposable = null;
        Task<Guid>? workTask = null;
        try
        {
            var queues = await _repository.GetQueuesAsync(cts.Token);
            // An unknown queue name falls back to 4 simultaneous downloads.
            var maxSimultaneous = queues.FirstOrDefault(q => q.Name == item.QueueName)?.MaxSimultaneous ?? 4;
            // Waits here until the queue has a free slot. A non-null lease later tells the
            // cancellation handler that the run actually started, as opposed to being cancelled
            // while waiting for a slot.
            leaseDisposable = await _queueManager.AcquireAsync(item.QueueName, maxSimultaneous, cts.Token);
            // On Resume the existing dialog view model is passed back in and reused. Only a first
            // start builds one, defaulting the limit field to 256 kbps when the item has none.
            progressVm ??= new ProgressDialogViewModel(item)
            {
                LimitEnabled = item.SpeedLimitKbps is > 0,
                LimitKbps = item.SpeedLimitKbps ?? 256,
                RememberServerLimit = Settings.ServerSpeedLimits.ContainsKey(host),
                ShowCompleteDialog = Settings.ShowDownloadCompleteDialog
            };
            // The local copy is non-null for the rest of the try block and is what the action
            // lambdas below capture.
            var currentProgressVm = progressVm;
            currentProgressVm.IsPaused = false;
            // Pause only cancels the token, so the run ends through the OperationCanceledException
            // handler and the item stays resumable. Cancel additionally removes a torrent from the
            // torrent engine, without awaiting it.
            currentProgressVm.PauseAction = () => cts.Cancel();
            currentProgressVm.CancelAction = () => { cts.Cancel(); if (item.IsTorrent) _ = _torrentEngine?.RemoveTorrentAsync(item.Id); };
            // Resume starts a fresh, un-awaited run with no external token and the same dialog, so
            // the dialog survives across pause and resume.
            currentProgressVm.ResumeAction = () => _ = ProcessAsync(item, default, currentProgressVm);
            // Limit changes are routed by the item's torrent flag to the engine that is running
            // it.
            currentProgressVm.SpeedLimitChanged = value => { if (item.IsTorrent) _torrentEngine?.UpdateTorrentSpeedLimit(item.Id, value); else _engine.UpdateSpeedLimit(item.Id, value); };
            // Saves the current limit against this host only while the limit checkbox is on;
            // otherwise null is passed.
            currentProgressVm.RememberServerLimitChanged = remember => { _ = SaveSpeedLimitAsync(item, currentProgressVm.LimitEnabled ? currentProgressVm.LimitKbps : null, remember, host); };
            _dialogs.ShowProgress(currentProgressVm);

            var isTorrent = item.IsTorrent || TorrentParser.IsTorrentSource(item.Url);
            if (isTorrent && _torrentEngine is not null)
            {
                // A stored entity is reused when the repository has one. Otherwise one is built
                // whose temp folder is named from the file name without extension plus the Id in
                // 32-digit "N" form, and whose magnet URI is set only for "magnet:" URLs.
                var torrentEntity = await _repository.FindByIdAsync(item.Id, cts.Token) ?? new DownloadItemEntity
                {
                    Id = item.Id,
                    Url = item.Url,
                    SavePath = item.SavePath,
                    TempFolder = Path.Combine(
                        Settings.TemporaryDirectory,
                        $"{Path.GetFileNameWithoutExtension(item.SavePath)}_{item.Id:N}"),
                    Category = item.Category,
                    QueueName = item.QueueName,
                    TotalBytes = item.TotalBytes,
                    SpeedLimitKbps = item.SpeedLimitKbps,
                    IsTorrent = true,
                    TorrentInfoHash = item.TorrentInfoHash,
                    TorrentMagnetUri = item.Url.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase) ? item.Url : null
                };
                // Reports are forwarded to the WPF dispatcher with BeginInvoke, so item, dialog
                // and taskbar properties change on the UI thread without blocking the engine.
                var torrentProgress = new Progress<TorrentProgressReport>(progress =>
                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        item.ApplyTorrentSwarmReport(progress);
                        currentProgressVm?.Update(item.ToCoreProgress(progress));
                        OnPropertyChanged(nameof(ProgressText));
                        OnPropertyChanged(nameof(TaskbarProgressState));
                        OnPropertyChanged(nameof(TaskbarProgressValue));
                    }));
                workTask = _torrentEngine.DownloadTorrentAsync(torrentEntity, torrentProgress, cts.Token);
            }
            else
            {
                var request = new DownloadRequest(new Uri(item.Url), item.SavePath, Settings.DefaultConnections,
                    Headers: item.RequestHeaders)
                {
                    Category = item.Category,
                    Description = item.Description,
                    QueueName = item.QueueName,
                    MirrorAddresses = item.MirrorUris
                };
                // AutoRename passes the engine's duplicate-file mode, so an existing file at the
                // save path does not stop the download.
                var options = new DurableDownloadOptions
                {
                    ItemId = item.Id,
                    Connections = Settings.DefaultConnections,
                    SpeedLimitKbps = item.SpeedLimitKbps,
                    DuplicateMode = DuplicateFileMode.AutoRename
                };
                var progress = new Progress<DownloadProgress>(p =>
                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        item.Update(p);
                        currentProgressVm?.Update(p);
                        OnPropertyChanged(nameof(ProgressText));
                        OnPropertyChanged(nameof(TaskbarProgressState));
                        OnPropertyChanged(nameof(TaskbarProgressValue));
                    }));
                workTask = _engine.DownloadAsync(request, options, progress, cts.Token);
            }

            // _running is shared with other runs and is locked for each add and remove; the
            // matching removal is in finally.
            lock (_running) _running.Add(workTask);
            // Polls about every 400 ms to refresh the segment view for HTTP downloads. WhenAny
            // returns as soon as the work task ends, so completion is not delayed by the full
            // interval.
            while (!workTask.IsCompleted)
            {
                if (!isTorrent)
                {
                    try
                    {
                        // Segment read failures are ignored so a display refresh can never end the
                        // download.
                        var liveSegments = await _repository.GetSegmentsAsync(item.Id);
                        currentProgressVm.SetSegments(liveSegments, item.TotalBytes);
                    }
                    catch
                    {
                    }
                }

                await Task.WhenAny(workTask, Task.Delay(400));
            }

            // Awaiting the finished task rethrows its failure or cancellation into the catch
            // blocks below.
            await workTask;

            // Uses the known total when there is one; with a null total and 5,000 bytes
            // downloaded, 5,000 is reported as complete.
            var finalBytes = item.TotalBytes ?? item.DownloadedBytes;
            var completedProgress = new DownloadProgress(finalBytes, item.TotalBytes, "Completed");
            item.Update(completedProgress);
            currentProgressVm.Update(completedProgress);
            if (!isTorrent)
            {
                try
                {
                    var finalSegments = await _repository.GetSegmentsAsync(item.Id);
                    currentProgressVm.SetSegments(finalSegments, item.TotalBytes);
                }
                catch
                {
                }
            }

            // Completion sound, muted during prayer quiet windows
            var completionStatus = LocalizationManager.Instance["Completed"];
            // The quiet-window result suppresses both the completion sound and, further down, the
            // completion dialog.
            var isWithinPrayerQuietWindow = Settings.PrayerQuietModeEnabled && FamilyAndShariaGuardService.IsWithinPrayerQuietWindow(Settings.PrayerQuietWindowsText, DateTimeOffset.Now);
            if (Settings.PlaySoundOnComplete && !isWithinPrayerQuietWindow)
            {
                try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
            }

            // File type spoofing & integrity checks
            if (File.Exists(item.SavePath))
            {
                try
                {
                    var sigReport = await FileSignatureInspector.InspectFileAsync(item.SavePath);
                    if (sigReport.IsSpoofedExtension && sigReport.SecurityWarning is not null)
                    {
                        _dialogs.ShowMessage(sigReport.SecurityWarning);
                    }
                }
                catch { }
            }

            if (Settings.ScanWithDefenderOnComplete && File.Exists(item.SavePath))
            {
                try
                {
                    var defReport = await FileIntegrityVerifier.TryScanWithWindowsDefenderAsync(item.SavePath);
                    if (defReport.ScannerAvailable)
                    {
                        // Notes accumulate in order, for example "Completed · Hash Verified ✓ ·
                        // .sha256 Saved".
                        completionStatus += defReport.Clean ? " · Defender Clean ✓" : " · ⚠ Defender Threat!";
                        if (!defReport.Clean)
                        {
                            _dialogs?.ShowMessage("⚠ تحذير أمني من Windows Defender:\nتم اكتشاف تهديد محتمل في الملف:\n" + item.SavePath + "\n\n" + defReport.Output);
                        }
                    }
                }
                catch { }
            }

            // An expected hash on the item takes precedence; the remote sidecar lookup runs only
            // when the item has none.
            if (!string.IsNullOrWhiteSpace(item.ExpectedHash) && File.Exists(item.SavePath))
            {
                try
                {
                    var match = await FileIntegrityVerifier.VerifyHashAsync(item.SavePath, item.ExpectedHash);
                    completionStatus += match ? " · Hash Verified ✓" : " · WARNING: Hash Mismatch!";
                }
                catch { }
            }
            else if (Settings.AutoVerifyRemoteChecksumSidecar && File.Exists(item.SavePath))
            {
                try
                {
                    // A URL that does not parse is passed as null. Nothing is added to the status
                    // when no sidecar was found.
                    var (foundSidecar, matchedSidecar, sidecarFile) = await FamilyAndShariaGuardService.TryAutoVerifySidecarChecksumAsync(
                        Uri.TryCreate(item.Url, UriKind.Absolute, out var sidecarUri) ? sidecarUri : null,
                        item.SavePath);
                    if (foundSidecar)
                    {
                        completionStatus += matchedSidecar ? " · Auto-SHA256 ✓" : " · ⚠ Auto-SHA256 Mismatch!";
                    }
                }
                catch { }
            }

            if (Settings.GenerateSha256SidecarOnComplete && File.Exists(item.SavePath))
            {
                try
                {
                    await FileIntegrityVerifier.WriteSha256SidecarAsync(item.SavePath);
                    completionStatus += " · .sha256 Saved";
                }
                catch { }
            }

            // Completion webhook notification
            if (!string.IsNullOrWhiteSpace(Settings.CompletionWebhookUrl) && File.Exists(item.SavePath))
            {
                // The webhook is queued on the thread pool and not awaited, so its outcome never
                // affects the completion status.
                _ = Task.Run(() => FamilyAndShariaGuardService.SendCompletionWebhookAsync(
                    Settings.CompletionWebhookUrl,
                    Settings.CompletionWebhookAuthorizationHeader,
                    item.FileName,
                    item.SavePath,
                    item.Url,
                    FamilyAndShariaGuardService.ToHumanReadableSize(finalBytes)));
            }

            // Safe ZIP auto-extraction
            if ((item.AutoExtractZip || Settings.AutoExtractZipOnComplete) && item.SavePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && File.Exists(item.SavePath))
            {
                try
                {
                    var archiveOptions = new ArchiveExtractionOptions(
                        Settings.MaxZipEntries,
                        Settings.MaxZipUncompressedBytes,
                        Settings.MaxZipCompressionRatio,
                        Settings.ApplyMarkOfTheWeb,
                        ConfirmLimitOverride: _ => _dialogs?.Confirm(string.Join("\n",
                            LocalizationManager.Instance["ZipPrompt_Line1"],
                            LocalizationManager.Instance["ZipPrompt_Line2"],
                            LocalizationManager.Instance["ZipPrompt_Line3"],
                            LocalizationManager.Instance["ZipPrompt_Line4"])) ?? false,
                        FormatOverridePrompt: (violationType, args) =>
                        {
                            // Picks a localized template per violation type; any other type just
                            // joins its arguments with spaces.
                            return violationType switch
                            {
                                ZipLimitViolationType.EntryCountExceeded => string.Format(LocalizationManager.Instance["ZipPrompt_EntryCountExceeded"], args),
                                ZipLimitViolationType.TotalUncompressedSizeExceeded => string.Format(LocalizationManager.Instance["ZipPrompt_TotalSizeExceeded"], args),
                                ZipLimitViolationType.CompressionRatioExceeded => string.Format(LocalizationManager.Instance["ZipPrompt_CompressionRatioExceeded"], args),
                                _ => string.Join(" ", args)
                            };
                        }
                    );

                    // Extraction receives no cancellation token, so Pause or Cancel on the dialog
                    // does not stop it.
                    await RemoteZipInspector.ExtractZipSafelyAsync(item.SavePath, null, archiveOptions, cancellationToken: default);

                    item.Description = LocalizationManager.Instance["ZipExtractionSuccess"];
                    completionStatus += " · " + LocalizationManager.Instance["ZipExtracted"];
                }
                catch (Exception zipEx) when ((zipEx as DownloaderException)?.ErrorCode == DownloadErrorCode.Guard || zipEx.GetErrorCode() == DownloadErrorCode.Guard || zipEx.Message.Contains("exceeds", StringComparison.OrdinalIgnoreCase) || zipEx.Message.Contains("يتجاوز", StringComparison.OrdinalIgnoreCase))
                {
                    var cancelMsg = LocalizationManager.Instance["ZipExtractionCancelledLimits"];
                    StatusText = cancelMsg;
                    item.Description = cancelMsg;
                    completionStatus += " · " + cancelMsg;
                    if (SelectedItem == item)
                    {
                        _dialogs?.ShowMessage(cancelMsg);
                    }
                }
                catch (OperationCanceledException)
                {
                    var cancelMsg = LocalizationManager.Instance["ZipExtractionCancelled"];
                    StatusText = cancelMsg;
                    item.Description = cancelMsg;
                    completionStatus += " · " + cancelMsg;
                }
                catch (Exception zipEx)
                {
                    var failMsg = string.Format(LocalizationManager.Instance["ZipExtractionFailed"], zipEx.Message);
                    StatusText = failMsg;
                    item.Description = failMsg;
                    completionStatus += " · " + failMsg;
                }
            }

            // Route downloaded .torrent files into the torrents list.
            if (!isTorrent && item.SavePath.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase) && TorrentParser.IsTorrentFile(item.SavePath))
            {
                currentProgressVm.RequestClose();
                StatusText = completionStatus;
                _ = Application.Current?.Dispatcher.BeginInvoke(() => AddAddressInteractiveAsync(item.SavePath, "", "", false));
            }
            else
            {
                // The completion dialog needs both the dialog's own checkbox and the global
                // setting, and it is also held back during a quiet window.
                if (currentProgressVm.ShowCompleteDialog && Settings.ShowDownloadCompleteDialog && !isWithinPrayerQuietWindow)
                {
                    _dialogs?.ShowComplete(new DownloadCompleteViewModel(item, OnCompleteDialogClosedAsync));
                }

                currentProgressVm.RequestClose();
                StatusText = completionStatus;
            }
        }
        catch (OperationCanceledException)
        {
            // A null lease means cancellation came before a queue slot was acquired; the item's
            // status is then left unchanged.
            if (leaseDisposable is not null)
            {
                item.Status = "Paused";
                if (progressVm is not null)
                {
                    progressVm.IsPaused = true;
                    progressVm.Update(new DownloadProgress(item.DownloadedBytes, item.TotalBytes, "Paused"));
                    try
                    {
                        // Shows the segment map as it stands at the pause, ignoring read errors as
                        // the polling loop does.
                        var livePause = await _repository.GetSegmentsAsync(item.Id);
                        progressVm.SetSegments(livePause, item.TotalBytes);
                    }
                    catch
                    {
                    }
                }
                StatusText = LocalizationManager.Instance["Paused"];
            }
        }
        catch (Exception exception)
        {
            // Any other failure marks the item "Error" and shows the same user-facing message in
            // the status bar and a dialog.
            var friendlyError = exception.ToUserMessage();
            item.Status = "Error";
            progressVm?.Update(new DownloadProgress(item.DownloadedBytes, item.TotalBytes, "Error"));
            StatusText = friendlyError;
            _dialogs.ShowMessage(friendlyError);
        }
        finally
        {
            // Removing the Id lets Resume or a restart run again. Pause and Cancel are cleared
            // because they would target the disposed source, while ResumeAction is kept so the
            // dialog can restart the item.
            _active.Remove(item.Id);
            leaseDisposable?.Dispose();
            if (progressVm is not null) progressVm.PauseAction = progressVm.CancelAction = null;
            cts.Dispose();
            if (workTask is not null)
            {
                lock (_running) _running.Remove(workTask);
            }
            OnPropertyChanged(nameof(TrayTooltipText));
            OnPropertyChanged(nameof(TaskbarProgressState));
            OnPropertyChanged(nameof(TaskbarProgressValue));
        }

        // Reached after success, pause and handled errors, but not after the early guard returns
        // above the try block.
        RunIdleCompletionActions(runPowerAction: true);
    }
}
