/*
 * Runs the main window's commands and the loop that works through a download queue. A queue
 * session reloads the queue's unfinished rows from the repository and processes them in parallel.
 * If some rows still fail, it retries them on the schedule rule's timetable until all rows
 * complete, the retries run out or the session is cancelled. Two dictionaries of cancellation
 * sources tie the commands to work in progress: _queueRuns holds one per queue name and _active
 * holds one per download id. Pause, stop, delete, shutdown and the taskbar values all read or
 * cancel these. The remaining commands handle the selected item, language, settings, backups and
 * the credential vault.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.App.Services;
using LanmeTro.Downloader.App.Views;
using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.Core.Scheduling;
using LanmeTro.Downloader.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
        /// <summary>
        /// Each pass loads the queue's rows that are not Completed and runs them together. A pass
        /// with nothing left ends the session as a success. Otherwise the session retries while the
        /// rule allows it. With RetryAttempts = 2, a queue that keeps failing runs three passes:
        /// retry index 0 takes the count to 1, index 1 takes it to 2, and the third failure stops
        /// at 2 &gt;= 2.
        /// </summary>
        private async Task RunQueueSessionAsync(string queueName, ScheduleRule? rule, CancellationTokenSource queueCts)
        {
            var completedSuccessfully = false;
            var retriesPerformed = 0;

            try
            {
                while (!queueCts.IsCancellationRequested)
                {
                    // The repository result may be null, so it falls back to an empty collection;
                    // a queue with no rows then counts as completed.
                    var queueEntities = (await _repository.GetQueueDownloadsAsync(queueName, queueCts.Token)) ?? [];
                    // The status comparison ignores case, so a stored "completed" is also skipped.
                    var rows = queueEntities
                        .Where(x => !x.Status.Equals(nameof(StoredDownloadStatus.Completed), StringComparison.OrdinalIgnoreCase))
                        .ToArray();

                    if (rows.Length == 0)
                    {
                        completedSuccessfully = true;
                        break;
                    }

                    // The first ToArray adds every missing row to Items and sets its queue before
                    // any download starts. The final Select is lazy, so ProcessAsync is started
                    // for each row only when Task.WhenAll enumerates it.
                    var tasks = rows
                        .Select(entity =>
                        {
                            // This reuses the row already shown for the same id, so a download
                            // never gets a second view model.
                            var row = Items.FirstOrDefault(x => x.Id == entity.Id) ?? new DownloadItemViewModel(entity);
                            if (!Items.Contains(row)) Items.Add(row);
                            row.QueueName = queueName;
                            return row;
                        })
                        .ToArray()
                        .Select(row => ProcessAsync(row, queueCts.Token));

                    await Task.WhenAll(tasks);

                    if (queueCts.IsCancellationRequested) break;

                    // The queue is read again after the pass because row results are only known
                    // from the stored statuses.
                    queueEntities = (await _repository.GetQueueDownloadsAsync(queueName, queueCts.Token)) ?? [];
                    if (queueEntities.Where(x => !x.Status.Equals(nameof(StoredDownloadStatus.Completed), StringComparison.OrdinalIgnoreCase)).ToArray().Length == 0)
                    {
                        completedSuccessfully = true;
                        break;
                    }

                    // Without a rule there are no retries, so a failed pass ends the session after
                    // one attempt.
                    if (rule is null || retriesPerformed >= rule.RetryAttempts) break;

                    // The retry count passed here lets the calculator schedule each attempt on its
                    // own; a null result means no further retry, and the session ends.
                    var nextRetry = ScheduleCalculator.GetNextRetry(rule, DateTime.Now, retriesPerformed);
                    if (nextRetry is null) break;

                    retriesPerformed++;
                    // The wait observes the queue token, so cancelling the queue during the delay
                    // exits through the OperationCanceledException handler.
                    await Task.Delay(nextRetry.Value - DateTime.Now, queueCts.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure is shown in the status bar, and the session ends without
                // counting as completed.
                StatusText = ex.Message;
            }
            finally
            {
                // The finally block removes the queue from _queueRuns before the idle check below,
                // so that check sees this session as finished. It also disposes the token source
                // and refreshes the tray tooltip.
                _queueRuns.Remove(queueName);
                queueCts.Dispose();
                OnPropertyChanged(nameof(TrayTooltipText));
            }

            // The rule's own completion action runs only after a session that left no unfinished
            // rows.
            if (completedSuccessfully && rule is not null)
            {
                ExecutePostCompletionAction(rule.PostCompletionAction);
            }

            // The global power action is suppressed when the rule already ran a real action or the
            // session was cancelled. A rule whose action is None still lets the global action run.
            var ruleActionRan = completedSuccessfully && rule is not null && rule.PostCompletionAction != PostCompletionAction.None;
            RunIdleCompletionActions(runPowerAction: !ruleActionRan && !queueCts.IsCancellationRequested);
        }

        /// <summary>
        /// Once no queue runs and nothing is active: exits when asked to after completion, otherwise runs
        /// Settings.PostQueuePowerAction when <paramref name="runPowerAction"/> is true.
        /// </summary>
        private void RunIdleCompletionActions(bool runPowerAction)
        {
            // When queue sessions overlap, each one calls this as it finishes, and only the last
            // to finish with nothing active gets past this guard.
            if (_queueRuns.Count != 0 || _active.Count != 0) return;
            if (_exitAfterCompletion)
            {
                ExitRequested?.Invoke();
            }
            else if (runPowerAction && Settings.PostQueuePowerAction != PostDownloadPowerAction.None)
            {
                // The callback raises ExitRequested, which lets the power action ask the app to
                // exit.
                FamilyAndShariaGuardService.ExecutePostDownloadPowerAction(Settings.PostQueuePowerAction, () => ExitRequested?.Invoke());
            }
        }

        [RelayCommand]
        private void PauseSelected()
        {
            // Pausing cancels only the selected item's token. Items that are not active have no
            // entry, so the command does nothing for them.
            if (SelectedItem is not null && _active.TryGetValue(SelectedItem.Id, out var cts))
            {
                cts.Cancel();
            }
        }

        [RelayCommand]
        private void StopAll()
        {
            // Queue sessions are cancelled first, which stops retry waits and reloads. Then every
            // running download is cancelled.
            foreach (var runCts in _queueRuns.Values) runCts.Cancel();
            foreach (var cts in _active.Values) cts.Cancel();
        }

        [RelayCommand]
        private async Task DeleteSelectedAsync()
        {
            var item = SelectedItem;
            if (item is null || _dialogs is null) return;
            // Active downloads cannot be deleted; the user gets the localized "Pause" message
            // instead.
            if (_active.ContainsKey(item.Id))
            {
                _dialogs.ShowMessage(LocalizationManager.Instance["Pause"]);
                return;
            }
            if (!_dialogs.Confirm(LocalizationManager.Instance["ConfirmDelete"])) return;
            if (_torrentEngine is not null && item.IsTorrent)
            {
                // The torrent engine drops the torrent with deleteData false, so files already
                // downloaded stay on disk.
                await _torrentEngine.RemoveTorrentAsync(item.Id, deleteData: false);
            }

            // The database row is deleted before the view model is removed, so a failed delete
            // leaves the item visible.
            await _repository.DeleteDownloadAsync(item.Id);
            Items.Remove(item);
            SelectedItem = null;
        }

        [RelayCommand]
        private async Task DeleteCompletedAsync()
        {
            // Completion is recognised by comparing Status with the localized "Completed" text, so
            // this depends on statuses being shown in the current language.
            var completedItems = (Items ?? [])
                .Where(x => x != null && x.Status == LocalizationManager.Instance["Completed"])
                .ToArray();

            // A snapshot array is iterated so Items can be changed inside the loop.
            foreach (var downloadItem in completedItems)
            {
                if (downloadItem != null)
                {
                    await _repository.DeleteDownloadAsync(downloadItem.Id);
                    Items?.Remove(downloadItem);
                }
            }
        }

        [RelayCommand]
        private void Properties()
        {
            var item = SelectedItem;
            if (item is not null)
            {
                // The location can be changed only for items that are neither active nor
                // completed. The handler reuses the same flow as the Change Location command.
                var canChangeLocation = !_active.ContainsKey(item.Id) && item.Status != LocalizationManager.Instance["Completed"];
                _dialogs?.ShowProperties(new PropertiesViewModel(item, canChangeLocation)
                {
                    ChangeLocationHandler = () => ChangeSaveLocationForItemAsync(item)
                });
            }
        }

        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task OpenTorrentFileAsync()
        {
            if (_dialogs == null) return;
            var torrentPath = _dialogs.PromptOpenTorrentFile();
            if (string.IsNullOrWhiteSpace(torrentPath)) return;
            // A torrent file path is handed to the normal add flow as its address, with no
            // referer, no description and no authorization.
            await AddAddressInteractiveAsync(torrentPath, string.Empty, string.Empty, useAuthorization: false);
        }

        [RelayCommand]
        private async Task CopySelectedMagnetAsync()
        {
            if (_dialogs == null) return;
            // An item qualifies if it is flagged as a torrent or its URL is recognised as a
            // torrent source.
            if (SelectedItem == null || (!SelectedItem.IsTorrent && !TorrentParser.IsTorrentSource(SelectedItem.Url)))
            {
                _dialogs.ShowMessage(LocalizationManager.Instance["NotATorrentItem"]);
                return;
            }

            var entity = await _repository.FindByIdAsync(SelectedItem.Id);
            // The view model's info hash is preferred, and the stored entity's hash is used when
            // the view model has none.
            var infoHash = SelectedItem.TorrentInfoHash ?? entity?.TorrentInfoHash;
            var magnet = TorrentParser.TryBuildMagnetUriForItem(
                SelectedItem.Url,
                infoHash,
                SelectedItem.FileName,
                SelectedItem.TotalBytes,
                entity?.TempFolder);

            if (string.IsNullOrWhiteSpace(magnet))
            {
                _dialogs.ShowMessage(LocalizationManager.Instance["NotATorrentItem"]);
                return;
            }

            // Clipboard access can throw, for example when another process holds the clipboard, so
            // the error is reported and the success message is skipped.
            try
            {
                System.Windows.Clipboard.SetText(magnet);
            }
            catch (Exception ex)
            {
                _dialogs.ShowMessage(ex.ToUserMessage());
                return;
            }

            StatusText = "Magnet URI copied to clipboard ✓";
            _dialogs.ShowMessage(string.Format(LocalizationManager.Instance["MagnetCopiedSuccess"], magnet));
        }

        [RelayCommand]
        private async Task ChangeSaveLocationAsync()
        {
            if (SelectedItem == null)
            {
                _dialogs?.ShowMessage(LocalizationManager.Instance["SelectDownload"]);
                return;
            }

            await ChangeSaveLocationForItemAsync(SelectedItem);
        }

        /// <summary>
        /// Returns the new full save path, or null when dialogs are missing, the item is active or
        /// the user cancels the folder picker. The Properties handler relies on that null.
        /// </summary>
        private async Task<string?> ChangeSaveLocationForItemAsync(DownloadItemViewModel item)
        {
            if (_dialogs == null) return null;
            if (_active.ContainsKey(item.Id))
            {
                _dialogs.ShowMessage(LocalizationManager.Instance["Pause"]);
                return null;
            }

            var currentDir = Path.GetDirectoryName(item.SavePath);
            var newDir = _dialogs.PromptSelectFolder(currentDir, LocalizationManager.Instance["ChangeLocation"]);
            
            if (string.IsNullOrWhiteSpace(newDir)) return null;

            // Trailing separators are trimmed so a folder download keeps its name: "C:\dl\movie\"
            // gives "movie". An empty result falls back to "download".
            var fileName = Path.GetFileName(item.SavePath.TrimEnd('\\', '/'));
            if (string.IsNullOrWhiteSpace(fileName)) fileName = "download";

            // Example: SavePath "C:\dl\a.zip" with new folder "D:\x" gives "D:\x\a.zip". The
            // folder is created in case the user picked a path that does not exist yet.
            var newSavePath = Path.GetFullPath(Path.Combine(newDir, fileName));
            Directory.CreateDirectory(newDir);

            // Save to DB
            await _repository.UpdateDownloadDetailsAsync(
                item.Id,
                item.Category,
                item.Description,
                item.QueueName,
                newSavePath);

            // The torrent is dropped from the engine without deleting data, so its old
            // registration does not keep using the previous location.
            if (_torrentEngine is not null && item.IsTorrent)
            {
                await _torrentEngine.RemoveTorrentAsync(item.Id, deleteData: false);
            }

            // Update ViewModel
            item.SavePath = newSavePath;
            // A failed item is reset to Paused in both the database and the view, so it can be
            // started again at its new location.
            if (item.Status == LocalizationManager.Instance["Error"])
            {
                await _repository.SetStateAsync(item.Id, StoredDownloadStatus.Paused);
                item.Status = "Paused";
            }

            StatusText = string.Format(LocalizationManager.Instance["LocationUpdatedSuccess"], newSavePath);
            return newSavePath;
        }

        [RelayCommand]
        private void Options()
        {
            if (_dialogs == null) return;

            var optionsVm = new OptionsViewModel(Settings, _settingsService, ApplySettings);
            
            _dialogs.ShowOptions(optionsVm);
        }

        [RelayCommand]
        private void ToggleCategories() => CategoriesVisible = !CategoriesVisible;

        [RelayCommand]
        private async Task SetEnglishAsync()
        {
            await SetLanguageAsync("en");
        }

        [RelayCommand]
        private async Task SetArabicAsync()
        {
            await SetLanguageAsync("ar");
        }

        private async Task SetLanguageAsync(string language)
        {
            // Settings is a record; with builds a changed copy, and assigning it replaces the
            // whole settings object. The settings are saved before the new language is applied.
            Settings = Settings with { Language = language };
            await _settingsService.SaveAsync(Settings);
            LocalizationManager.Instance.SetLanguage(language);
            
            // Items and category nodes cache localized text, so each is refreshed, and then the
            // filtered view is rebuilt.
            foreach (var item in Items)
            {
                item.RefreshLanguage();
            }
            foreach (var node in CategoryTree)
            {
                node.RefreshLanguage();
            }
            DownloadsView.Refresh();
            SettingsChanged?.Invoke();
        }

        public void OpenSelected()
        {
            if (SelectedItem is not null)
            {
                // A completed item is opened; any other item is started in the background, and the
                // discarded task is not awaited.
                if (SelectedItem.Status == LocalizationManager.Instance["Completed"])
                {
                    OpenPath(SelectedItem.SavePath);
                }
                else
                {
                    _ = ProcessAsync(SelectedItem);
                }
            }
        }

        public void OpenFolder()
        {
            if (SelectedItem is not null)
            {
                if (File.Exists(SelectedItem.SavePath))
                {
                    // For an existing file, /select opens Explorer with the file highlighted. For
                    // a folder, Explorer opens the folder itself. If neither exists, the parent
                    // folder is opened when present.
                    Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{SelectedItem.SavePath}\"") { UseShellExecute = true });
                }
                else if (Directory.Exists(SelectedItem.SavePath))
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{SelectedItem.SavePath}\"") { UseShellExecute = true });
                }
                else
                {
                    var dir = Path.GetDirectoryName(SelectedItem.SavePath);
                    if (dir is not null && Directory.Exists(dir))
                    {
                        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
                    }
                }
            }
        }

        public void ShowProgress(DownloadItemViewModel item)
        {
            if (item is null || _dialogs is null) return;
            // An item that already has a cancellation source is running, so it is not started a
            // second time.
            if (_active.ContainsKey(item.Id)) return;
            _ = ProcessAsync(item);
        }

        public async Task ShutdownAsync()
        {
            // The flag is set first, then the scheduler and sync timer are stopped so no new work
            // starts while everything else is cancelled.
            _shuttingDown = true;
            _queueScheduler?.Dispose();
            _synchronizationTimer?.Stop();
            foreach (var runCts in _queueRuns.Values) runCts.Cancel();
            foreach (var cts in _active.Values) cts.Cancel();
            Task[] running;
            // _running is copied under its lock so the await does not enumerate a collection other
            // code may still change.
            lock (_running) running = [.. _running];
            // Cancelled or failed tasks throw from WhenAll; that is ignored because shutdown only
            // needs the tasks to finish.
            try { await Task.WhenAll(running); } catch { }
        }

        private async Task RefreshCategoryTreeAsync()
        {
            // The current filter is captured before the tree is cleared and restored afterwards,
            // so rebuilding the tree does not change which downloads are shown.
            var selected = _selectedFilter;
            var categories = await _repository.GetCategoriesAsync() ?? [];
            var queues = await _repository.GetQueuesAsync() ?? [];
            CategoryTree.Clear();
            // Filters take the forms "category:Name", "unfinished:category:Name",
            // "finished:category:Name" and "queue:Name". User-defined names are shown with an "@"
            // prefix.
            CategoryTree.Add(new CategoryNodeViewModel("AllDownloads", "All", categories.Select(x => new CategoryNodeViewModel("@" + x.Name, "category:" + x.Name))));
            CategoryTree.Add(new CategoryNodeViewModel("Unfinished", "Unfinished", categories.Select(x => new CategoryNodeViewModel("@" + x.Name, "unfinished:category:" + x.Name))));
            CategoryTree.Add(new CategoryNodeViewModel("Finished", "Finished", categories.Select(x => new CategoryNodeViewModel("@" + x.Name, "finished:category:" + x.Name))));
            CategoryTree.Add(new CategoryNodeViewModel("GrabberProjects", "GrabberProjects"));
            // The queues named "Main queue" and "Synchronization" get fixed names without the "@"
            // prefix; all other queues use "@" plus their name.
            CategoryTree.Add(new CategoryNodeViewModel("Queues", "Queues", queues.Select(x => new CategoryNodeViewModel(x.Name == "Main queue" ? "MainQueue" : x.Name == "Synchronization" ? "Synchronization" : "@" + x.Name, "queue:" + x.Name))));
            _selectedFilter = selected;
            DownloadsView.Refresh();
        }

private async Task SaveSpeedLimitAsync(DownloadItemViewModel item, int? speedLimit, bool rememberForHost, string host)
        {
            try
            {
                // The per-item limit is stored first. The per-host table is then copied into a new
                // case-insensitive dictionary, so "Example.com" and "example.com" share one entry.
                await _repository.UpdateSpeedLimitAsync(item.Id, speedLimit);
                var serverSpeedLimits = new Dictionary<string, int>(Settings.ServerSpeedLimits, StringComparer.OrdinalIgnoreCase);
                if (rememberForHost)
                {
                    // When the host is remembered, a null limit is stored as 0. When it is not
                    // remembered, any entry for that host is removed.
                    serverSpeedLimits[host] = speedLimit ?? 0;
                }
                else
                {
                    serverSpeedLimits.Remove(host);
                }
                Settings = Settings with { ServerSpeedLimits = serverSpeedLimits };
                await _settingsService.SaveAsync(Settings);
            }
            catch (Exception ex)
            {
                // A failure in either save is shown in the status bar rather than thrown.
                StatusText = ex.Message;
            }
        }

        private void LocalizationChanged(object? sender, PropertyChangedEventArgs e)
        {
            foreach (var item in Items)
            {
                item.RefreshLanguage();
            }
            foreach (var node in CategoryTree)
            {
                node.RefreshLanguage();
            }
            DownloadsView.Refresh();
            OnPropertyChanged(nameof(ItemCountText));
            var selectedNode = FindNode(CategoryTree, _selectedFilter);
            // The status shows the selected node's name. If no node matches, the filter is used as
            // a localization key, except that "All" maps to "Ready".
            StatusText = selectedNode?.Name ?? LocalizationManager.Instance[_selectedFilter == "All" ? "Ready" : _selectedFilter];
        }

        /// <summary>
        /// Searches depth-first in tree order and returns the first node whose filter matches
        /// exactly, or null.
        /// </summary>
        private static CategoryNodeViewModel? FindNode(IEnumerable<CategoryNodeViewModel> nodes, string filter)
        {
            foreach (var node in nodes)
            {
                if (node.Filter == filter) return node;
                var child = FindNode(node.Children, filter);
                if (child is not null) return child;
            }
            return null;
        }

        /// <summary>
        /// Appends " (n)" before the extension, starting at 1, until the path is free. For
        /// "C:\d\file.zip" it tries "C:\d\file (1).zip", then "file (2).zip", and so on. The loop
        /// has no upper bound.
        /// </summary>
        private string NextNumberedPath(string path)
        {
            var dir = Path.GetDirectoryName(path)!;
            var name = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            for (var i = 1; ; i++)
            {
                var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
                if (!IsSavePathTaken(candidate)) return candidate;
            }
        }

        /// <summary>A save path is taken when its file exists or another download in the list saves to it.</summary>
        private bool IsSavePathTaken(string path) =>
            File.Exists(path) || Items.Any(x => string.Equals(x.SavePath, path, StringComparison.OrdinalIgnoreCase));

        private void OpenPath(string path)
        {
            if (Directory.Exists(path))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
            }
            else if (File.Exists(path))
            {
                // When the warning setting is on and the file is executable or a script, it is
                // launched only if Confirm returns true. Missing dialogs count as a refusal.
                if (Settings.WarnBeforeOpeningExecutables && SecurityValidator.IsExecutableOrScriptFile(path))
                {
                    var fileName = Path.GetFileName(path);
                    if (_dialogs?.Confirm(string.Format(LocalizationManager.Instance["ExecutableLaunchWarningMessage"], fileName)) != true)
                    {
                        return;
                    }
                }
                // UseShellExecute lets the shell open the file with its associated program.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            else
            {
                // For a path that no longer exists, the parent folder is opened when present, and
                // nothing happens otherwise.
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
                }
            }
        }

        public async Task InitializeVaultAsync()
        {
            // The vault password is asked for only in portable mode; otherwise this returns at
            // once.
            if (!DownloaderDbContextFactory.IsPortableMode)
            {
                return;
            }

            var title = LocalizationManager.Instance["VaultMasterPasswordTitle"];
            var prompt = LocalizationManager.Instance["VaultMasterPasswordPrompt"];
            
            // The user is prompted again after each wrong password. A blank entry, a cancelled
            // prompt or missing dialogs ends the loop without setting a vault.
            while (true)
            {
                var enteredPass = _dialogs?.ShowPasswordPrompt(title, prompt);
                if (string.IsNullOrWhiteSpace(enteredPass)) break;

                var candidateVault = new SiteCredentialVault(null, enteredPass);
                // ConfigureAwait(true) keeps the continuation on the UI context, because the
                // dialogs that follow need it.
                if (await candidateVault.VerifyPasswordAsync().ConfigureAwait(true))
                {
                    _credentialVault = candidateVault;
                    break;
                }

                _dialogs?.ShowMessage(LocalizationManager.Instance["InvalidVaultPassword"]);
            }
        }

        public int ActiveDownloadCount => _active.Count;

        public string TotalSpeedText
        {
            get
            {
                // Speeds of null items count as 0; the summed bytes per second are formatted with
                // a "/s" suffix.
                var totalSpeed = (Items ?? []).Sum(x => x?.CurrentSpeedBytesPerSecond ?? 0L);
                return DownloadItemViewModel.FormatBytes(totalSpeed) + "/s";
            }
        }

        public System.Windows.Shell.TaskbarItemProgressState TaskbarProgressState
        {
            get
            {
                if (_active.Count > 0)
                {
                    return System.Windows.Shell.TaskbarItemProgressState.Normal;
                }
                return System.Windows.Shell.TaskbarItemProgressState.None;
            }
        }

        public double TaskbarProgressValue
        {
            get
            {
                if (_active.Count == 0)
                {
                    return 0.0;
                }

                // Only items that have an entry in _active are averaged. The result is 0 when none
                // of them are still in Items.
                var activeItems = (Items ?? []).Where(x => x != null && _active.ContainsKey(x.Id)).ToList();
                if (activeItems.Count == 0)
                {
                    return 0.0;
                }

                var avgProgress = activeItems.Average(x => x.ProgressValue);
                // ProgressValue is on a 0–100 scale, so it is divided by 100 and any result below
                // 0.02 is raised to 0.02. Progress of 0 and 50 averages to 25 and gives 0.25; all
                // zero gives 0.02.
                return Math.Clamp(avgProgress / 100.0, 0.02, 1.0);
            }
        }

        [RelayCommand]
        private async Task OpenAnalyticsAsync()
        {
            if (_dialogs == null) return;
            var downloads = await _repository.GetAllDownloadsAsync();
            // The summary is built from every stored download, not only the ones in the current
            // view. The dialog's backup and restore buttons call the export and import commands.
            var analyticsVm = new AnalyticsViewModel(BandwidthAnalyticsService.ComputeSummary(downloads))
            {
                BackupAction = ExportProfileBackupAsync,
                RestoreAction = ImportProfileBackupAsync
            };
            _dialogs.ShowAnalytics(analyticsVm);
        }

        [RelayCommand]
        private async Task ExportProfileBackupAsync()
        {
            if (_dialogs == null) return;
            var path = _dialogs.PromptSaveBackupFile();
            if (string.IsNullOrWhiteSpace(path)) return;

            try
            {
                var categories = await _repository.GetCategoriesAsync();
                var categoryNames = (categories ?? []).Select(x => x.Name);
                // Items are mapped lazily, and each export entry takes only the Referer and
                // User-Agent headers from the item's request headers. An item without those
                // headers exports them as null.
                var items = (Items ?? [])
                    .Where(x => x != null)
                    .Select(x =>
                    {
                        var referer = x.RequestHeaders != null && x.RequestHeaders.TryGetValue("Referer", out var refererValue) ? refererValue : null;
                        var userAgent = x.RequestHeaders != null && x.RequestHeaders.TryGetValue("User-Agent", out var userAgentValue) ? userAgentValue : null;
                        return new Ef2TransferItem(x.Url, referer, userAgent, x.Description);
                    });

                await ProfileBackupService.ExportBackupAsync(
                    path,
                    Settings,
                    categoryNames,
                    items);

                StatusText = "Backup saved: " + Path.GetFileName(path);
                _dialogs.ShowMessage(string.Format(LocalizationManager.Instance["BackupExportSuccess"], path));
            }
            catch (Exception ex)
            {
                // Any failure while reading categories or writing the file is shown to the user,
                // and the status text stays unchanged.
                _dialogs.ShowMessage(ex.Message);
            }
        }
    }
