/*
 * Handles what happens after downloads finish, exports a diagnostic report, cleans up orphaned
 * temporary files, and declares the view model's observable state and simple relay commands.
 * ExecutePostCompletionAction starts a 60-second countdown tied to the shared
 * _pendingPowerActionCts and the IsPowerCountdownActive flag, and CancelPendingPowerAction cancels
 * that same source and aborts any Windows shutdown already scheduled. The export and cleanup
 * commands both load every download from the repository and show errors through the dialog service
 * instead of letting them propagate.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using LanmeTro.Downloader.Data;
using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.App.Resources;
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
        // Cancelling the token stops the delayed task before it can restart, sleep or hibernate.
        // The null check covers the case where no action was ever scheduled.
        _pendingPowerActionCts?.Cancel();
        IsPowerCountdownActive = false;
        // A Shutdown is scheduled by Windows itself rather than by the delayed task, so "/a" is
        // the only way to abort it. This call runs whatever action was pending, and any launch
        // error is ignored.
        try { Process.Start(new ProcessStartInfo("shutdown.exe", "/a") { UseShellExecute = false, CreateNoWindow = true }); } catch {}
        StatusText = LocalizationManager.Instance["PowerActionCancelled"];
    }
    [RelayCommand]
    private async Task ExportDiagnosticReportAsync()
    {
        // Without a dialog service there is no way to pick a path or report the result, so the
        // command does nothing.
        if (_dialogs is null) return;
        var savePath = _dialogs.PromptSaveDiagnosticReportFile();
        // A null or blank path means the save prompt was dismissed.
        if (string.IsNullOrWhiteSpace(savePath)) return;

        try
        {
            var items = await _repository.GetAllDownloadsAsync();
            // The report is built from the current Settings and every stored download, with a
            // fixed label for the reason.
            var report = DiagnosticLogRedactor.BuildDiagnosticReport(Settings, items, "Manual user diagnostic report");
            
            await File.WriteAllTextAsync(savePath, report, System.Text.Encoding.UTF8);
            
            StatusText = $"Diagnostic report exported: {Path.GetFileName(savePath)}";
            _dialogs.ShowMessage(string.Format(LocalizationManager.Instance["DiagnosticReportExportSuccess"], savePath));
        }
        catch (Exception ex)
        {
            // A failure while loading, building or writing is shown only as the exception message,
            // and StatusText is left as it was.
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
            // The scan uses the configured temporary directory and the known downloads. Its totals
            // drive both the confirmation text and the later clean step.
            var scanResult = OrphanedTempCleaner.ScanForOrphanedTempFiles(Settings.TemporaryDirectory, items);
            
            // When nothing is found, an informational message is shown and the confirmation prompt
            // is skipped.
            if (scanResult.TotalOrphanedCount == 0)
            {
                _dialogs.ShowMessage(LocalizationManager.Instance["NoOrphanedTempFilesFound"]);
                return;
            }

            var confirmMsg = string.Format(LocalizationManager.Instance["ConfirmCleanOrphanedTemp"], scanResult.TotalOrphanedCount, DownloadItemViewModel.FormatBytes(scanResult.TotalReclaimableBytes));
            // Nothing is deleted until the user confirms, so declining leaves every file in place.
            if (!_dialogs.Confirm(confirmMsg)) return;

            // The summary shows the count and byte total returned by the clean step, not the
            // estimates from the scan.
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
    /// <summary>
    /// Runs the chosen action once downloads finish. None does nothing and ExitApp raises
    /// ExitRequested. The four power actions share a single cancellable 60-second countdown, and
    /// any exception ends up in a message box.
    /// </summary>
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
                case LanmeTro.Downloader.Core.Scheduling.PostCompletionAction.Hibernate:
                    // Cancelling the earlier source first means only the most recently scheduled
                    // power action can fire.
                    _pendingPowerActionCts?.Cancel();
                    _pendingPowerActionCts = new CancellationTokenSource();
                    var token = _pendingPowerActionCts.Token;
                    // The 60 seconds here match both the 60000 ms delay below and the "/t 60"
                    // passed to shutdown.exe.
                    PendingPowerCountdownSeconds = 60;
                    IsPowerCountdownActive = true;
                    PendingPowerActionTitle = action.ToString();
                    try { SystemSounds.Exclamation.Play(); } catch { /* Ignore sound failures */ }
                    // Shutdown is handed to Windows right away with its own 60-second timer. That
                    // is why the delayed switch below has no Shutdown case.
                    if (action == LanmeTro.Downloader.Core.Scheduling.PostCompletionAction.Shutdown)
                    {
                        try { Process.Start(new ProcessStartInfo("shutdown.exe", "/s /t 60 /c \"LanmeTro: All downloads completed. Shutting down in 60 seconds.\"") { UseShellExecute = false, CreateNoWindow = true }); } catch { /* Ignore launch failures */ }
                    }
                    // The delay throws TaskCanceledException when the token is cancelled, and that
                    // exception is swallowed. Passing the token to Task.Run also keeps the task
                    // from starting if cancellation has already happened.
                    Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(60000, token);
                            // The power call is marshalled onto the WPF UI thread through the
                            // dispatcher.
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                switch (action)
                                {
                                    case LanmeTro.Downloader.Core.Scheduling.PostCompletionAction.Restart:
                                        // "/t 0" restarts immediately, because the 60-second wait
                                        // has already passed.
                                        try { Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0") { UseShellExecute = false, CreateNoWindow = true }); } catch { /* Ignore launch failures */ }
                                        break;
                                    case LanmeTro.Downloader.Core.Scheduling.PostCompletionAction.Sleep:
                                        // The two false arguments ask for a non-forced suspend and
                                        // leave wake events enabled.
                                        System.Windows.Forms.Application.SetSuspendState(System.Windows.Forms.PowerState.Suspend, false, false);
                                        break;
                                    case LanmeTro.Downloader.Core.Scheduling.PostCompletionAction.Hibernate:
                                        System.Windows.Forms.Application.SetSuspendState(System.Windows.Forms.PowerState.Hibernate, false, false);
                                        break;
                                }
                            });
                        }
                        catch (TaskCanceledException) { /* Expected task cancellation */ }
                    }, token);
                    break;
                default:
                    // An unknown enum value ends up in the outer catch and is shown as a message.
                    throw new ArgumentOutOfRangeException(nameof(action));
            }
        }
        catch (Exception ex)
        {
            _dialogs?.ShowMessage(ex.Message);
        }
    }
    [ObservableProperty] private DownloadItemViewModel? selectedItem;
    /// <summary>
    /// HasSelection has no backing field here, so it is raised by hand, and the benchmark command's
    /// CanExecute is re-evaluated for the new selection.
    /// </summary>
    partial void OnSelectedItemChanged(DownloadItemViewModel? value) { OnPropertyChanged("HasSelection"); ServerBenchmarkCommand.NotifyCanExecuteChanged(); }
    [ObservableProperty] private string statusText;
    [ObservableProperty] private string searchText;
    /// <summary>
    /// Refresh rebuilds the collection view, so the displayed list is reapplied each time the
    /// search text changes.
    /// </summary>
    partial void OnSearchTextChanged(string value) => DownloadsView.Refresh();
    [ObservableProperty] private bool categoriesVisible;
    [ObservableProperty] private bool largeToolbar;
    [ObservableProperty] private int pendingPowerCountdownSeconds;
    [ObservableProperty] private bool isPowerCountdownActive;
    [ObservableProperty] private string pendingPowerActionTitle;
    /// <summary>
    /// Concurrent execution lets another Add dialog open while an earlier add is still running. A
    /// null address is passed on as an empty string.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)] private async Task AddUrlAsync() { if (_dialogs is null) return; var result = _dialogs.ShowAddUrl(null); if (result is null) return; await AddAddressInteractiveAsync(result.Address ?? "", result.Login, result.Password, result.UseAuthorization); }
    [RelayCommand] private Task StartQueueCommandAsync() => TryStartQueueAsync(GetSelectedQueueName());
    /// <summary>
    /// Stopping is synchronous, so the result is wrapped in a completed task to fit the async
    /// command.
    /// </summary>
    [RelayCommand] private Task StopQueueCommandAsync() { StopAll(); return Task.CompletedTask; }
    [RelayCommand(AllowConcurrentExecutions = true)] private Task ResumeSelectedAsync() => ResumeDownloadAsync();
    [RelayCommand] private Task ImportProfileBackupAsync() => RestoreBackupAsync();
    [RelayCommand(AllowConcurrentExecutions = true)] private Task OpenGrabberAsync() => GrabClipboardResourcesAsync();
    [RelayCommand] private Task BenchmarkSelectedAsync() => ServerBenchmarkAsync();
    [RelayCommand(AllowConcurrentExecutions = true)] private Task AddBatchAsync() => BatchDownloadAsync();
    [RelayCommand(AllowConcurrentExecutions = true)] private Task RefreshAddressAsync() => RefreshSelectedAddressAsync();
}
