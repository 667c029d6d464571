/*
 * Handles three user actions on the main window: a download URL handed in through an integration,
 * a new address for the selected download, and resuming the selected download. Each action checks
 * input (ingress policy or selection), asks the user through `_dialogs`, then updates
 * `_repository`, `Settings` or the selected item before passing work to `CreateFromDialogAsync` or
 * `ProcessAsync`. Every action catches its own exceptions and shows them as a translated message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LanmeTro.Downloader.App.Helpers;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Does nothing at all when `_dialogs` is null, because every step needs the user to confirm.
    /// </summary>
    public async Task OnIntegrationNewDownloadAsync(Uri uri)
    {
        try
        {
            if (_dialogs is not null)
            {
                // Blocked URLs are rejected before the repository is touched; a null block reason
                // falls back to the generic policy text.
                if (!IngressPolicyFilter.IsUriAllowed(uri, out var blockReason))
                {
                    var policyEx = new DownloaderException(
                        DownloadErrorCode.Internal,
                        blockReason?.GetMessage() ?? "This URL is blocked by ethical/authorized download policy.",
                        policyReason: blockReason);
                    _dialogs.ShowMessage(ExceptionTranslator.GetUserFriendlyMessage(policyEx));
                    return;
                }

                var categories = await _repository.GetCategoriesAsync();
                var names = (categories ?? Array.Empty<CategoryEntity>()).Select(x => x.Name).ToArray();
                // Prefers "Compressed" when it exists, otherwise the first category; with no
                // categories it still uses "Compressed". For example, ["Video", "Music"] gives
                // "Video".
                var defaultCategory = names.Contains("Compressed") ? "Compressed" : names.FirstOrDefault() ?? "Compressed";
                // A remembered category folder wins; otherwise the folder is `<user
                // profile>/Downloads/<category>`.
                var folder = Settings.CategoryPaths.TryGetValue(defaultCategory, out var remembered)
                    ? remembered
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", defaultCategory);
                // The name comes from the last segment of the URL path, unescaped and sanitized to
                // at most 200 characters; the next line catches a blank result.
                var fileName = SecurityValidator.SanitizeFileName(Uri.UnescapeDataString(Path.GetFileName(uri.LocalPath)), "download.bin", 200);
                if (string.IsNullOrWhiteSpace(fileName)) fileName = "download.bin";
                var info = new DownloadFileInfoViewModel
                {
                    Address = uri.AbsoluteUri,
                    Category = defaultCategory,
                    SaveAs = Path.Combine(folder, fileName),
                    QueueName = "Main queue"
                };
                foreach (var categoryName in names) info.Categories.Add(categoryName);
                // Both are deferred delegates, so probing the URL and creating a category run only
                // if the dialog invokes them.
                info.MetadataLoader = () => _probe.InspectAsync(uri, null);
                info.AddCategoryHandler = () => CreateCategoryFromFileInfoAsync(info);
                if (!_dialogs.ShowDownloadFileInfo(info)) return;
                // "Later" needs a target queue; closing the queue picker cancels the whole add.
                if (info.Action == "Later")
                {
                    var queues = await _repository.GetQueuesAsync();
                    var queueNames = (queues ?? Array.Empty<QueueEntity>()).Select(x => x.Name).ToArray();
                    var selectedQueue = _dialogs.ShowQueuePicker(queueNames, info.QueueName);
                    if (selectedQueue is null) return;
                    info.QueueName = selectedQueue;
                }
                if (info.RememberCategoryPath)
                {
                    // The copy is case-insensitive, so "video" overwrites a stored "Video" entry.
                    // `ApplySettings` runs first so that `Settings`, which is saved next, already
                    // holds the new path.
                    var paths = new Dictionary<string, string>(Settings.CategoryPaths, StringComparer.OrdinalIgnoreCase)
                    {
                        [info.Category] = Path.GetDirectoryName(Path.GetFullPath(info.SaveAs))!
                    };
                    ApplySettings(Settings with { CategoryPaths = paths });
                    await _settingsService.SaveAsync(Settings);
                }
                // The download starts immediately only when the chosen action is "Start".
                await CreateFromDialogAsync(info, info.Action == "Start");
            }
        }
        catch (Exception ex) { _dialogs?.ShowMessage(ExceptionTranslator.GetUserFriendlyMessage(ex)); }
    }

    public async Task RefreshSelectedAddressAsync()
    {
        if (SelectedItem is null || _dialogs is null)
        {
            _dialogs?.ShowMessage(LocalizationManager.Instance["SelectDownload"]);
            return;
        }
        // An address cannot be changed while the download is active; the user is shown the "Pause"
        // text.
        if (_active.ContainsKey(SelectedItem.Id)) { _dialogs.ShowMessage(LocalizationManager.Instance["Pause"]); return; }
        try
        {
            var dialog = _dialogs.ShowAddUrl(SelectedItem.Url);
            if (dialog is null) return;
            if (!IngressPolicyFilter.ValidateAddressUpdate(dialog.Address, out var uri, out var blockReason))
            {
                var ex = blockReason != null
                    ? new DownloaderException(DownloadErrorCode.Internal, blockReason.GetMessage(), policyReason: blockReason)
                    : new DownloaderException(DownloadErrorCode.InvalidUrl, "Invalid or unsupported URL address.");
                _dialogs.ShowMessage(ExceptionTranslator.GetUserFriendlyMessage(ex));
                return;
            }
            // The new address is persisted before the in-memory item changes, so a failed write
            // leaves the item untouched.
            await _repository.UpdateDownloadAddressAsync(SelectedItem.Id, uri.AbsoluteUri);
            SelectedItem.Url = uri.AbsoluteUri;
            // With authorization chosen, the whole header dictionary is replaced by a single Basic
            // header holding base64 of "login:password".
            if (dialog.UseAuthorization) SelectedItem.RequestHeaders = new Dictionary<string, string>{ ["Authorization"] = "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{dialog.Login}:{dialog.Password}"))};
            StatusText = LocalizationManager.Instance["AddressUpdated"];
            // Processing restarts with the new address.
            await ProcessAsync(SelectedItem);
        } catch (Exception ex) { _dialogs.ShowMessage(ExceptionTranslator.GetUserFriendlyMessage(ex)); }
    }

    public async Task ResumeDownloadAsync()
    {
        try
        {
            if (SelectedItem is null) { _dialogs?.ShowMessage(LocalizationManager.Instance["SelectDownload"]); return; }
            // Completion is detected by comparing against the localized "Completed" text; a
            // completed item opens its saved file instead of downloading again.
            if (SelectedItem.Status == LocalizationManager.Instance["Completed"]) OpenPath(SelectedItem.SavePath);
            else await ProcessAsync(SelectedItem);
        } catch (Exception ex) { _dialogs?.ShowMessage(ExceptionTranslator.GetUserFriendlyMessage(ex)); }
    }
}
