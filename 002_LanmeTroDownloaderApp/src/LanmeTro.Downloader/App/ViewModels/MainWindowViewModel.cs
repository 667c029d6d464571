using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using LanmeTro.Downloader.Data;
using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.App.Dialogs;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.Core.Diagnostics;
using LanmeTro.Downloader.Core.Queueing;
using LanmeTro.Downloader.App.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LanmeTro.Downloader.App.Views;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    [RelayCommand]
    private void CancelPendingPowerAction()
    {
        _pendingPowerActionCts?.Cancel();
        IsPowerCountdownActive = false;
        try { Process.Start(new ProcessStartInfo("shutdown.exe", "/a") { UseShellExecute = false, CreateNoWindow = true }); } catch {}
        StatusText = LocalizationManager.Instance["PowerActionCancelled"];
    }
    [RelayCommand]
    private async Task ExportDiagnosticReportAsync()
    {
        if (_dialogs is null) return;
        var savePath = _dialogs.PromptSaveDiagnosticReportFile();
        if (string.IsNullOrWhiteSpace(savePath)) return;

        try
        {
            var items = await _repository.GetAllDownloadsAsync();
            var report = DiagnosticLogRedactor.BuildDiagnosticReport(Settings, items, "Manual user diagnostic report");
            
            await File.WriteAllTextAsync(savePath, report, System.Text.Encoding.UTF8);
            
            StatusText = $"Diagnostic report exported: {Path.GetFileName(savePath)}";
            _dialogs.ShowMessage(string.Format(LocalizationManager.Instance["DiagnosticReportExportSuccess"], savePath));
        }
        catch (Exception ex)
        {
            _dialogs.ShowMessage(ex.Message);
        }
    }
    [RelayCommand]
    private async Task CleanOrphanedTempFilesAsync()
    {
        if (_dialogs is null) return;
        try
        {
            var items = await _repository.GetAllDownloadsAsync();
            var scanResult = OrphanedTempCleaner.ScanForOrphanedTempFiles(Settings.TemporaryDirectory, items);
            
            if (scanResult.TotalOrphanedCount == 0)
            {
                _dialogs.ShowMessage(LocalizationManager.Instance["NoOrphanedTempFilesFound"]);
                return;
            }

            var confirmMsg = string.Format(LocalizationManager.Instance["ConfirmCleanOrphanedTemp"], scanResult.TotalOrphanedCount, DownloadItemViewModel.FormatBytes(scanResult.TotalReclaimableBytes));
            if (!_dialogs.Confirm(confirmMsg)) return;

            var (cleaned, reclaimed) = OrphanedTempCleaner.CleanOrphanedTempFiles(scanResult);
            
            var summary = string.Format(LocalizationManager.Instance["OrphanedTempCleanedSummary"], cleaned, DownloadItemViewModel.FormatBytes(reclaimed));
            StatusText = summary;
            _dialogs.ShowMessage(summary);
        }
        catch (Exception ex)
        {
            _dialogs.ShowMessage(ex.Message);
        }
    }
    private void ExecutePostCompletionAction(LanmeTro.Downloader.Core.Scheduling.PostCompletionAction action)
    {
        try
        {
            switch (action)
            {
                case LanmeTro.Downloader.Core.Scheduling.PostCompletionAction.None:
                    break;
                case LanmeTro.Downloader.Core.Scheduling.PostCompletionAction.ExitApp:
                    ExitRequested?.Invoke();
                    break;
                case LanmeTro.Downloader.Core.Scheduling.PostCompletionAction.Shutdown:
                case LanmeTro.Downloader.Core.Scheduling.PostCompletionAction.Restart:
                case LanmeTro.Downloader.Core.Scheduling.PostCompletionAction.Sleep:
                    _pendingPowerActionCts?.Cancel();
                    _pendingPowerActionCts = new CancellationTokenSource();
                    var token = _pendingPowerActionCts.Token;
                    PendingPowerCountdownSeconds = 60;
                    IsPowerCountdownActive = true;
                    PendingPowerActionTitle = action.ToString();
                    try { SystemSounds.Exclamation.Play(); } catch { /* Ignore sound failures */ }
                    if (action == LanmeTro.Downloader.Core.Scheduling.PostCompletionAction.Shutdown)
                    {
                        try { Process.Start(new ProcessStartInfo("shutdown.exe", "/s /t 60 /c \"LanmeTro: All downloads completed. Shutting down in 60 seconds.\"") { UseShellExecute = false, CreateNoWindow = true }); } catch { /* Ignore launch failures */ }
                    }
                    Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(60000, token);
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                switch (action)
                                {
                                    case LanmeTro.Downloader.Core.Scheduling.PostCompletionAction.Restart:
                                        try { Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0") { UseShellExecute = false, CreateNoWindow = true }); } catch { /* Ignore launch failures */ }
                                        break;
                                    case LanmeTro.Downloader.Core.Scheduling.PostCompletionAction.Sleep:
                                        System.Windows.Forms.Application.SetSuspendState(System.Windows.Forms.PowerState.Suspend, false, false);
                                        break;
                                }
                            });
                        }
                        catch (TaskCanceledException) { /* Expected task cancellation */ }
                    }, token);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(action));
            }
        }
        catch (Exception ex)
        {
            _dialogs?.ShowMessage(ex.Message);
        }
    }
    [ObservableProperty] private DownloadItemViewModel? selectedItem;
    partial void OnSelectedItemChanged(DownloadItemViewModel? value) => OnPropertyChanged("HasSelection");
    [ObservableProperty] private string statusText;
    [ObservableProperty] private string searchText;
    partial void OnSearchTextChanged(string value) => DownloadsView.Refresh();
    [ObservableProperty] private bool categoriesVisible;
    [ObservableProperty] private bool largeToolbar;
    [ObservableProperty] private int pendingPowerCountdownSeconds;
    [ObservableProperty] private bool isPowerCountdownActive;
    [ObservableProperty] private string pendingPowerActionTitle;
    [RelayCommand] private async Task AddUrlAsync() { if (_dialogs is null) return; var result = _dialogs.PromptNewDownload(); if (result is null) return; try { await _queue.EnqueueAsync(result.Address, result.SaveDirectory, result.SuggestedFileName, false, cookies: result.Cookies, checksumMd5: result.ChecksumMd5, checksumSha256: result.ChecksumSha256, checksumSha1: result.ChecksumSha1); await LoadAsync(); } catch (Exception ex) { _dialogs.ShowMessage(ex.Message); } }
    [RelayCommand] private async Task StartQueueCommandAsync() { try { await _queue.ResumeAllAsync(); StatusText = LocalizationManager.Instance["Running"]; UpdateProcessingState(true); } catch (Exception ex) { _dialogs?.ShowMessage(ex.Message); } }
    [RelayCommand] private async Task StopQueueCommandAsync() { try { await _queue.StopAllAsync(); StopScheduler(); } catch (Exception ex) { _dialogs?.ShowMessage(ex.Message); } }
    [RelayCommand] private async Task ResumeSelectedAsync() { if (SelectedItem is null) return; await _queue.ResumeAsync(SelectedItem.Id); await LoadAsync(); }
    [RelayCommand] private void PauseSelected() { if (SelectedItem is not null) _queue.Pause(SelectedItem.Id); }
    [RelayCommand] private void StopAll() { _ = _queue.StopAllAsync(); }
    [RelayCommand] private async Task DeleteSelectedAsync() { if (SelectedItem is null || _dialogs is null) return; if (!_dialogs.Confirm(string.Format(LocalizationManager.Instance["ConfirmDelete"], SelectedItem.Address))) return; await _queue.RemoveAsync(SelectedItem.Id, true); await LoadAsync(); }
    [RelayCommand] private async Task DeleteCompletedAsync() { if (_dialogs is null || !_dialogs.Confirm(LocalizationManager.Instance["ConfirmDeleteCompleted"])) return; await _queue.RemoveCompletedAsync(); await LoadAsync(); }
    [RelayCommand] private void Properties() { if (SelectedItem is not null && App.Services is not null) new PropertiesWindow(SelectedItem, App.Services.GetRequiredService<IDownloadQueueService>()) { Owner = Application.Current.MainWindow }.Show(); }
    [RelayCommand] private async Task OpenTorrentFileAsync() { if (_dialogs?.OpenTorrentFile(out var fileName, out var saveDirectory, out var files, out var port, out var enableDht, out var enablePex, out var maxPeers, out var maxTrackers, out var expectedRatio) != true) return; if (!File.Exists(fileName)) return; await _queue.EnqueueLocalTorrentAsync(fileName, saveDirectory, false, port, enableDht, enablePex, maxPeers, maxTrackers, expectedRatio); await LoadAsync(); }
    [RelayCommand] private async Task MagnetizeTorrentFileAsync() { if (_dialogs?.OpenTorrentFile(out var fileName, out var saveDirectory, out var files, out var port, out var enableDht, out var enablePex, out var maxPeers, out var maxTrackers, out var expectedRatio) != true) return; try { await App.Services!.GetRequiredService<ITorrentClient>().GenerateMagnetLinkAsync(fileName); } catch (Exception ex) { _dialogs!.ShowMessage(ex.Message); } }
    [RelayCommand] private async Task CopySelectedMagnetAsync() { if (SelectedItem is null || _dialogs?.Clipboard is not IClipboardService clipboard) return; try { var entity = await _repository.GetDownloadByIdAsync(SelectedItem.Id); if (entity is not null && !string.IsNullOrWhiteSpace(entity.MagnetLink)) await clipboard.SetTextAsync(entity.MagnetLink); else _dialogs.ShowMessage("No magnet link available for this download."); } catch (Exception ex) { _dialogs?.ShowMessage(ex.Message); } }
    [RelayCommand] private async Task ChangeSaveLocationAsync() { if (SelectedItem is null || _dialogs is null) return; var newPath = _dialogs.PromptSaveLocation(SelectedItem.SaveDirectory); if (newPath is null || string.Equals(newPath.TrimEnd(Path.DirectorySeparatorChar), SelectedItem.SaveDirectory.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) return; try { await _queue.ChangeSaveLocationAsync(SelectedItem.Id, newPath); await LoadAsync(); } catch (Exception ex) { _dialogs.ShowMessage(ex.Message); } }
    [RelayCommand] private void Options() { if (_dialogs?.ShowOptions(Settings) != true) return; SaveSettings(); _downloadUi.ApplySettings(Settings); UpdateSchedulerState(); _ = LoadAsync(); }
    [RelayCommand] private void ToggleCategories() => CategoriesVisible = !CategoriesVisible;
    [RelayCommand] private async Task SetEnglishAsync() { Settings.Language = LanguageRtl.English; SaveSettings(); LocalizationManager.Instance.ApplyLanguage(LanguageRtl.English); _mainWindow?.ApplyCulture(); await LoadAsync(); }
    [RelayCommand] private async Task SetArabicAsync() { Settings.Language = LanguageRtl.Arabic; SaveSettings(); LocalizationManager.Instance.ApplyLanguage(LanguageRtl.Arabic); _mainWindow?.ApplyCulture(); await LoadAsync(); }
    [RelayCommand] private async Task OpenAnalyticsAsync() { var service = App.Services?.GetRequiredService<IDownloadAnalyticsService>(); if (service is null) return; new AnalyticsWindow(service) { Owner = Application.Current.MainWindow }.ShowDialog(); await LoadAsync(); }
    [RelayCommand] private async Task ExportProfileBackupAsync() { try { var navigationService = App.Services?.GetRequiredService<INavigationService>(); if (navigationService is null || _dialogs is null) return; var backupService = App.Services?.GetRequiredService<ISettingsBackupService>(); if (backupService is null) return; var successMessage = await navigationService.NavigateToExportBackupAsync(backupService, Settings); if (successMessage is not null) _dialogs.ShowMessage(successMessage); } catch (Exception ex) { _dialogs?.ShowMessage(ex.Message); } }
    [RelayCommand] private async Task ImportProfileBackupAsync() { try { var navigationService = App.Services?.GetRequiredService<INavigationService>(); if (navigationService is null || _dialogs is null) return; var backupService = App.Services?.GetRequiredService<ISettingsBackupService>(); if (backupService is null) return; var result = await navigationService.NavigateToImportBackupAsync(backupService); if (result.Message is not null) _dialogs.ShowMessage(result.Message); if (!result.Success) return; ResetProfileRuntimeState(); SettingsStore.Save(Settings); await LoadAsync(); } catch (Exception ex) { _dialogs?.ShowMessage(ex.Message); } }
    [RelayCommand] private async Task OpenGrabberAsync() { try { var navigationService = App.Services?.GetRequiredService<INavigationService>(); if (navigationService is null || _dialogs is null) return; var result = await navigationService.NavigateToVideoGrabberAsync(Settings.TemporaryDirectory, _grabberAdapter, App.Services); if (result is not null) await EnqueueGrabberSelectionAsync(result); } catch (Exception ex) { _dialogs?.ShowMessage(ex.Message); } }
    [RelayCommand] private async Task VerifySelectedAsync() { if (SelectedItem is null || _dialogs is null || App.Services is null) return; var entity = await _repository.GetDownloadByIdAsync(SelectedItem.Id); if (entity is null) return; var verificationService = App.Services.GetRequiredService<IFileVerificationService>(); var destinationFile = Path.Combine(entity.SaveDirectory, entity.FileName); var hashes = new[] { entity.ChecksumMd5, entity.ChecksumSha256, entity.ChecksumSha1 }.Where(hash => !string.IsNullOrWhiteSpace(hash)).ToArray(); var result = await verificationService.VerifyAsync(destinationFile, hashes!); _dialogs.ShowMessage(result.IsVerified ? $"Verification succeeded. Computed {result.ComputedHashType}: {result.ComputedHash}" : $"Verification failed. Computed {result.ComputedHashType}: {result.ComputedHash}. Mismatch: {result.MismatchedHash}"); }
    [RelayCommand] private async Task VerifyChecksumFileAsync() { if (SelectedItem is null || _dialogs is null || App.Services is null) return; var checksumPath = _dialogs.PromptChecksumFile(); if (checksumPath is null) return; var entity = await _repository.GetDownloadByIdAsync(SelectedItem.Id); if (entity is null) return; var verificationService = App.Services.GetRequiredService<IFileVerificationService>(); var destinationFile = Path.Combine(entity.SaveDirectory, entity.FileName); var result = await verificationService.VerifyFromChecksumFileAsync(destinationFile, checksumPath); _dialogs.ShowMessage(result.IsVerified ? $"Checksum file verification succeeded. Computed {result.ComputedHashType}: {result.ComputedHash}" : $"Checksum file verification failed. Computed {result.ComputedHashType}: {result.ComputedHash}. Mismatch: {result.MismatchedHash}"); }
    [RelayCommand] private async Task BenchmarkSelectedAsync() { if (SelectedItem is null || _dialogs is null) return; await _queue.ProbeSegmentationAsync(SelectedItem.Id, 64 * 1024 * 1024, Settings.ConnectionCount); var entity = await _repository.GetDownloadByIdAsync(SelectedItem.Id); if (entity is not null) _dialogs.ShowMessage($"Segmentation supported: {entity.SegmentationSupported}\nFile size: {ByteSizeFormatter.Format(entity.TotalBytes ?? 0)}"); }
    [RelayCommand] private async Task ToggleThemeAsync() { await (_mainWindow?.ToggleThemeAsync() ?? Task.CompletedTask); }
    [RelayCommand] private async Task AddBatchAsync() { if (_dialogs is null) return; var request = _dialogs.PromptBatchDownload(); if (request is null) return; try { await _queue.CreateBatchWithPatternAsync(request); await LoadAsync(); StatusText = "Batch download queued: " + request.NameTemplate; _notificationService.Show(new NotificationMessage(NotificationKind.Success, "Batch queued", StatusText)); } catch (Exception ex) { _dialogs.ShowMessage(ex.Message); StatusText = ex.Message; } }
    [RelayCommand] private async Task ImportAsync() { if (_dialogs?.OpenTextFile(out var fileName) != true) return; int count; try { count = await _queue.ImportTextListAsync(fileName); } catch (Exception ex) { _dialogs.ShowMessage(ex.Message); return; } StatusText = string.Format(LocalizationManager.Instance["ImportResult"], count, fileName); _dialogs.ShowMessage(StatusText); await LoadAsync(); }
    [RelayCommand] private async Task ExportAsync() { if (_dialogs?.SaveTextFile(out var fileName, out var resumableOnly) != true) return; int count; try { count = await _queue.ExportTextListAsync(fileName, resumableOnly); } catch (Exception ex) { _dialogs.ShowMessage(ex.Message); return; } StatusText = string.Format(LocalizationManager.Instance["ExportResult"], count, fileName); _dialogs.ShowMessage(StatusText); }
    [RelayCommand] private async Task RefreshAddressAsync() { if (SelectedItem is null || _dialogs is null) return; var value = _dialogs.PromptText(LocalizationManager.Instance["PromptEnterNewAddress"], LocalizationManager.Instance["MenuRefreshAddress"], SelectedItem.Address); if (string.IsNullOrWhiteSpace(value)) return; try { await _queue.UpdateAddressAsync(SelectedItem.Id, new Uri(value, UriKind.Absolute)); await LoadAsync(); } catch (Exception ex) { _dialogs.ShowMessage(ex.Message); } }
}
