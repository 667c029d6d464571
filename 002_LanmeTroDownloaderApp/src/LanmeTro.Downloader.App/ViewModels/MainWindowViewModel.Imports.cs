/*
 * Handles four ways of bringing downloads in: restoring a profile backup, importing a transfer
 * list or Metalink file, turning a .torrent file into a magnet URI, and queuing resources picked
 * in a site grabber dialog. The backup, list and grabber flows collect candidate URIs and run them
 * through SecurityValidator's policy check. They count the ones it rejects and queue the rest one
 * by one through CreateQuickDownloadAsync into "Main queue". Outcomes go to StatusText and, when a
 * dialog service exists, to message boxes. Exceptions are caught and shown instead of propagated.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.Data;
using LanmeTro.Downloader.App.Helpers;
using LanmeTro.Downloader.App.Resources;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Settings are applied and saved before categories and transfers are processed, so if a later
    /// step throws, the restored settings stay persisted while only part of the transfers may have
    /// been queued.
    /// </summary>
    public async Task RestoreBackupAsync()
    {
        if (_dialogs == null)
            return;
        var backupPath = _dialogs.PromptOpenBackupFile();
        if (!string.IsNullOrWhiteSpace(backupPath) && File.Exists(backupPath))
        {
            try
            {
                // ConfigureAwait(true) keeps each continuation on the captured context, which the
                // later writes to Settings, StatusText and the category tree rely on.
                var bundle = await ProfileBackupService.ImportBackupAsync(backupPath).ConfigureAwait(true);
                ApplySettings(bundle.Settings);
                await _settingsService.SaveAsync(Settings).ConfigureAwait(true);
                ApplyThemeResources(Settings.DarkThemeEnabled);
                foreach (var item in bundle.Categories)
                {
                    // Blank category names are skipped rather than passed to the repository.
                    if (string.IsNullOrWhiteSpace(item))
                        continue;
                    await _repository.AddCategoryAsync(item, default).ConfigureAwait(true);
                }
                // The tree is rebuilt once, after every category has been added.
                await RefreshCategoryTreeAsync().ConfigureAwait(true);

                int count = 0;
                int skipped = 0;
                var transfers = new List<(Ef2TransferItem Item, Uri Uri)>();
                foreach (var item in bundle.Transfers)
                {
                    // URLs that fail the safe-HTTP check are dropped silently and do not count
                    // toward skipped; only policy rejections are counted.
                    if (!SecurityValidator.IsSafeHttpUri(item.Url, out var uri))
                        continue;
                    // A null Items collection is treated as empty, so every URI passes this
                    // duplicate test; URIs already present (per _sameUri) are ignored without
                    // being counted.
                    if (!(Items ?? new ObservableCollection<DownloadItemViewModel>()).Any((DownloadItemViewModel x) => _sameUri(x.Uri, uri)))
                    {
                        if (!SecurityValidator.IsEthicalAndAuthorizedUri(uri, out _))
                            skipped++;
                        else
                            transfers.Add((item, uri));
                    }
                }
                // Filtering finishes before any download is created. count only rises when
                // CreateQuickDownloadAsync returns a row, so it can be lower than transfers.Count.
                foreach (var item in transfers)
                {
                    var transfer = item.Item;
                    var uri = item.Uri;

                    if (await CreateQuickDownloadAsync(uri, null, null, "Main queue", false, null, transfer.Description).ConfigureAwait(true) is not null)
                        count++;
                }
                // Example: 5 valid transfers, 2 rejected by policy and 3 created gives "Restored
                // profile backup (3 transfer(s), …)" with the localized skipped text filled with
                // 2.
                if (skipped > 0)
                {
                    string text = string.Format(LocalizationManager.Instance["BatchLinksSkippedPolicy"], skipped);
                    StatusText = "Restored profile backup (" + count + " transfer(s), " + text + ")";
                }
                else
                {
                    StatusText = "Restored profile backup (" + count + " new transfer(s)).";
                }
                _dialogs.ShowMessage(string.Format(LocalizationManager.Instance["BackupRestoreSuccess"], count));
            }
            catch (Exception ex)
            {
                _dialogs.ShowMessage(ex.Message);
            }
        }
    }

    /// <summary>
    /// Returns without doing anything for a blank or nonexistent path. Otherwise the whole file is
    /// read as text and parsed by extension.
    /// </summary>
    private async Task ImportEf2TransfersFromPathAsync(string? filePath)
    {
        if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
        {
            try
            {
                var content = await File.ReadAllTextAsync(filePath);
                int count = 0;
                // The extension match ignores case, so ".META4" takes the Metalink branch; any
                // other extension is parsed as a transfer list.
                if (filePath.EndsWith(".metalink", StringComparison.OrdinalIgnoreCase) || filePath.EndsWith(".meta4", StringComparison.OrdinalIgnoreCase))
                {
                    var entries = MetalinkParser.Parse(content);
                    int skippedPolicy = 0;
                    foreach (var entry in entries)
                    {
                        // Mirrors are filtered only by the policy check; the safe-HTTP check used
                        // for list entries is not applied here.
                        var allAllowed = entry.MirrorUris.Where(u => SecurityValidator.IsEthicalAndAuthorizedUri(u, out _)).ToList();
                        if (allAllowed.Count == 0) { skippedPolicy++; continue; }

                        // The first allowed mirror becomes the download address. Example: with 3
                        // allowed mirrors and no description, the description becomes "Metalink (3
                        // mirror(s))".
                        var row = await CreateQuickDownloadAsync(
                            allAllowed[0],
                            entry.FileName,
                            null,
                            "Main queue",
                            false,
                            null,
                            entry.Description ?? $"Metalink ({allAllowed.Count} mirror(s))").ConfigureAwait(true);

                        if (row is not null)
                        {
                            // The remaining allowed mirrors are kept as fallbacks, so 3 allowed
                            // mirrors leave 2 here. The expected hash is set on the row only after
                            // it has been created.
                            row.MirrorUris = allAllowed.Skip(1).ToList();
                            row.ExpectedHash = entry.ExpectedHashHex;
                            count++;
                        }
                    }
                    // skippedPolicy counts whole entries that had no allowed mirror, not
                    // individual rejected mirrors.
                    if (skippedPolicy > 0)
                    {
                        var skippedMessage = string.Format(LocalizationManager.Instance["BatchLinksSkippedPolicy"], skippedPolicy);
                        StatusText = $"Imported {count} Metalink file(s) ({skippedMessage})";
                        _dialogs?.ShowMessage(skippedMessage);
                    }
                    else
                    {
                        StatusText = $"Imported {count} Metalink file(s) with mirrors & checksums.";
                    }
                }
                else
                {
                    var list = Ef2TransferListSerializer.Parse(content);
                    var transfers = new List<(Ef2TransferItem Item, Uri Uri)>();
                    int skipped = 0;
                    foreach (var item in list)
                    {
                        if (!SecurityValidator.IsSafeHttpUri(item.Url, out var uri))
                            continue;
                        if (!SecurityValidator.IsEthicalAndAuthorizedUri(uri, out _))
                            skipped++;
                        else
                            transfers.Add((item, uri));
                    }
                    foreach (var item in transfers)
                    {
                        var transfer = item.Item;
                        var uri = item.Uri;
                        // Only non-blank Referer and User-Agent values are added. When neither is
                        // present, null is passed instead of an empty dictionary.
                        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        if (!string.IsNullOrWhiteSpace(transfer.Referer))
                            headers["Referer"] = transfer.Referer;
                        if (!string.IsNullOrWhiteSpace(transfer.UserAgent))
                            headers["User-Agent"] = transfer.UserAgent;
                        var queued = await CreateQuickDownloadAsync(uri, null, null, "Main queue", false, headers.Count > 0 ? headers : null, transfer.Description).ConfigureAwait(true);
                        if (queued is not null)
                            count++;
                    }
                    if (skipped > 0)
                    {
                        string skippedMessage = string.Format(LocalizationManager.Instance["BatchLinksSkippedPolicy"], skipped);
                        StatusText = $"Imported {count} download(s) ({skippedMessage})";
                        _dialogs?.ShowMessage(skippedMessage);
                    }
                    else
                    {
                        StatusText = $"Imported {count} download(s).";
                    }
                }
            }
            catch (Exception ex)
            {
                // When there is no dialog service, the exception is swallowed without any message.
                _dialogs?.ShowMessage(ex.Message);
            }
        }
    }

    /// <summary>
    /// Concurrent executions let the generated command start again while an earlier run is still
    /// awaiting the start prompt or the add dialog.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task MagnetizeTorrentFileAsync()
    {
        if (_dialogs == null)
            return;
        string? torrentPath = _dialogs.PromptOpenTorrentFile(LocalizationManager.Instance["MagnetizeTorrentFile"]);
        if (!string.IsNullOrWhiteSpace(torrentPath))
        {
            // On failure the parser's error text is shown, or a generic message when it gives
            // none.
            if (!TorrentParser.TryBuildMagnetUriFromTorrentFile(torrentPath, out var magnet, out _, out var error))
            {
                _dialogs.ShowMessage(error ?? "Invalid .torrent file.");
                return;
            }

            // If the clipboard write throws, the flow stops: no status update and no offer to
            // start the magnet.
            try
            {
                System.Windows.Clipboard.SetText(magnet);
            }
            catch (Exception ex)
            {
                _dialogs.ShowMessage(ExceptionTranslator.GetUserFriendlyMessage(ex));
                return;
            }
            StatusText = "Magnet URI copied to clipboard ✓";
            bool confirmStart = _dialogs.Confirm(string.Format(LocalizationManager.Instance["MagnetizeStartPrompt"], magnet));
            // When confirmed, the magnet goes through the interactive add path rather than
            // CreateQuickDownloadAsync.
            if (confirmStart)
                await AddAddressInteractiveAsync(magnet, "", "", false).ConfigureAwait(true);
        }
    }

    private async Task GrabClipboardResourcesAsync()
    {
        if (_dialogs != null)
        {
            try
            {
                var clipboardText = GetSafeClipboardText();
                // Clipboard text seeds the grabber only if it passes the safe-HTTP check, and the
                // normalized AbsoluteUri is used; otherwise a fixed start address is shown.
                string initialUrl = !string.IsNullOrWhiteSpace(clipboardText) && SecurityValidator.IsSafeHttpUri(clipboardText, out var uri) ? uri.AbsoluteUri : "https://start.example";
                var grabber = _dialogs.ShowSiteGrabber(initialUrl);
                // A cancelled grabber (null) or an empty selection leaves StatusText unchanged.
                if (grabber != null && grabber.AcceptedItems.Count != 0)
                {
                    var filtered = new List<GrabbedRowViewModel>();
                    int skipped = 0;
                    // Grabbed URIs get only the policy check, and the ones it rejects are counted
                    // as skipped.
                    foreach (var x in grabber.AcceptedItems)
                    {
                        if (SecurityValidator.IsEthicalAndAuthorizedUri(x.Uri, out _))
                            filtered.Add(x);
                        else
                            skipped++;
                    }
                    // The grabber's StartImmediately choice is passed through. Each description
                    // records the row's category, for example "Grabbed (Images)" for a row in an
                    // Images category.
                    int added = 0;
                    foreach (var item in filtered)
                        if (await CreateQuickDownloadAsync(item.Uri, item.FileName, null, "Main queue", grabber.StartImmediately, null, "Grabbed (" + item.Category + ")").ConfigureAwait(true) is not null)
                            added++;
                    if (skipped > 0)
                    {
                        var skippedMessage = string.Format(LocalizationManager.Instance["BatchLinksSkippedPolicy"], skipped);
                        StatusText = $"Added {added} grabbed resource(s) ({skippedMessage})";
                        _dialogs.ShowMessage(skippedMessage);
                    }
                    else
                    {
                        StatusText = $"Added {added} grabbed resource(s).";
                    }
                }
            }
            catch (Exception ex)
            {
                _dialogs.ShowMessage(ExceptionTranslator.GetUserFriendlyMessage(ex));
            }
        }
    }
}
