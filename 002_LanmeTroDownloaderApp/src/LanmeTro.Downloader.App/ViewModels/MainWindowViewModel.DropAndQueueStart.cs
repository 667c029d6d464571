/*
 * Sends a dropped address to one of three paths: a local metalink or ef2 import, a torrent add, or
 * a policy-checked quick download into the main queue. Any exception is shown to the user as a
 * message instead of being thrown. TryStartQueueAsync first checks free disk space for the queue's
 * unfinished items, drive by drive. It then records a cancellation source under the queue's name
 * and starts the session without awaiting it.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using LanmeTro.Downloader.App.Helpers;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    public async Task AddDroppedLinkAsync(string? address)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return;
            }

            // Outer whitespace is trimmed first and the double quotes second. For example, a
            // quoted path with spaces outside the quotes becomes the bare path.
            var source = address.Trim().Trim('"');

            // These extensions go to import only when a local file with that path exists. A web
            // address with the same ending falls through to the later checks.
            if ((source.EndsWith(".metalink", StringComparison.OrdinalIgnoreCase)
                 || source.EndsWith(".meta4", StringComparison.OrdinalIgnoreCase)
                 || source.EndsWith(".ef2", StringComparison.OrdinalIgnoreCase))
                && File.Exists(source))
            {
                await ImportEf2TransfersFromPathAsync(source);
                return;
            }

            if (TorrentParser.IsTorrentSource(source))
            {
                await AddAddressInteractiveAsync(source, "", "", false);
                return;
            }

            if (!IngressPolicyFilter.ValidateDroppedUrl(source, out var uri, out var reason))
            {
                // A non-null reason means the policy blocked the address. Without a reason, the
                // address is treated as malformed or unsupported.
                var error = reason != null
                    ? new DownloaderException(DownloadErrorCode.PolicyBlocked, reason.GetMessage(null), null, reason)
                    : new DownloaderException(DownloadErrorCode.InvalidUrl, "Invalid or unsupported URL address.", null, null);
                _dialogs?.ShowMessage(ExceptionTranslator.GetUserFriendlyMessage(error));
                return;
            }

            await CreateQuickDownloadAsync(uri, null, null, "Main queue", true, null, null);
        }
        catch (Exception ex)
        {
            _dialogs?.ShowMessage(ExceptionTranslator.GetUserFriendlyMessage(ex));
        }
    }

    private async Task TryStartQueueAsync(string queueName, LanmeTro.Downloader.Core.Scheduling.ScheduleRule? rule = null)
    {
        // Returns without any message during shutdown, for a blank name, or when the queue already
        // has a run.
        if (_shuttingDown || string.IsNullOrWhiteSpace(queueName) || IsQueueRunning(queueName))
        {
            return;
        }

        var queues = await _repository.GetQueuesAsync(default);
        var queue = (queues ?? Array.Empty<QueueEntity>())
            .FirstOrDefault(q => string.Equals(q.Name, queueName, StringComparison.OrdinalIgnoreCase));
        if (queue == null)
        {
            return;
        }

        var downloads = await _repository.GetQueueDownloadsAsync(queueName, default);
        // Items whose TotalBytes is null count their total as 0, so they never pass this filter
        // and take no part in the space check.
        var pending = (downloads ?? Array.Empty<DownloadItemEntity>())
            .Where(x => !x.Status.Equals(StoredDownloadStatus.Completed.ToString(), StringComparison.OrdinalIgnoreCase)
                        && x.TotalBytes.GetValueOrDefault() > x.DownloadedBytes)
            .ToArray();

        // Each volume is checked once against the sum of its items. For example, 3 GB and 2 GB
        // remaining on the same drive means 5 GB is checked.
        foreach (var drive in pending.GroupBy(x => Path.GetPathRoot(Path.GetFullPath(x.SavePath)) ?? "", StringComparer.OrdinalIgnoreCase))
        {
            long remaining = drive.Sum(x => Math.Max(0L, x.TotalBytes.GetValueOrDefault() - x.DownloadedBytes));
            if (remaining > 0L)
            {
                // The group's first save path stands for the whole drive.
                var check = DiskSpaceValidator.CheckDownloadDiskSpace(drive.First().SavePath, remaining, Settings.TemporaryDirectory, true, DiskSpaceValidator.DefaultSafetyMarginBytes);
                if (!check.IsSufficient)
                {
                    var message = string.Format(
                        LocalizationManager.Instance["InsufficientDiskSpaceQueueWarning"],
                        queueName,
                        DownloadItemViewModel.FormatBytes(check.RequiredBytes),
                        DownloadItemViewModel.FormatBytes(check.TargetDriveFreeBytes));
                    _dialogs?.ShowMessage(message);
                    return;
                }
            }
        }

        _queueManager.SetMaxSimultaneous(queue.Name, queue.MaxSimultaneous);
        var runCts = new CancellationTokenSource();
        // The run is registered before the session is launched, so the queue is already recorded
        // under its name when the unawaited task begins.
        _queueRuns[queue.Name] = runCts;
        OnPropertyChanged("TrayTooltipText");
        _ = RunQueueSessionAsync(queue.Name, rule, runCts);
    }
}
