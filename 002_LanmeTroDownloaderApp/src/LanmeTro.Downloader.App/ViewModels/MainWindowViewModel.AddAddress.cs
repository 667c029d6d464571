/*
 * Takes an address typed by the user and turns it into a new download. Torrent or magnet sources
 * and plain URLs are told apart first, and input that is blocked or invalid is rejected with a
 * friendly message. For a source that is let through, the code works out a file name, a category
 * and a save folder. It then shows the file-info dialog and asks for a queue if the user chose
 * "Later". It can store the chosen folder as the category's default path before handing off to
 * CreateFromDialogAsync. Only the URL branch adds authorization headers and a duplicate check
 * against completed items.
 */
using LanmeTro.Downloader.App.Helpers;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.App.Services;
using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Returns without any message when there is no dialog service or the address is blank. Every
    /// later failure is caught at the end and shown to the user as a message.
    /// </summary>
    private async Task AddAddressInteractiveAsync(string rawAddress, string? login, string? password, bool useAuthorization)
    {
        if (_dialogs is null || string.IsNullOrWhiteSpace(rawAddress))
        {
            return;
        }

        try
        {
            // Whitespace is trimmed before quotes, so a pasted ` "C:\a.torrent" ` becomes
            // C:\a.torrent, while spaces inside the quotes are kept.
            var rawTrimmed = rawAddress.Trim().Trim('"');

            // Check if it is a Torrent file or Magnet link
            var isTorrent = TorrentParser.TryParseTorrentSource(rawTrimmed, out var torrentSource, out var torrentBlock);
            // A block result from the parser rejects the input no matter what the parser returned.
            if (torrentBlock is not null)
            {
                var blockMessage = torrentBlock.GetMessage();
                var friendly = ExceptionTranslator.GetUserFriendlyMessage(new DownloaderException(DownloadErrorCode.PolicyBlocked, blockMessage, null, torrentBlock));
                _dialogs.ShowMessage(friendly);
                return;
            }

            Uri? uri = null;
            // Torrent sources skip URL filtering; for every other input, `uri` is assigned here
            // and the URL branch below relies on it.
            if (!isTorrent && !IngressPolicyFilter.IsUrlAllowed(rawTrimmed, out uri, out var blockReason))
            {
                // A block reason is reported as a policy block; without one, the input is reported
                // as an invalid URL.
                var friendly = ExceptionTranslator.GetUserFriendlyMessage(
                    blockReason is not null
                        ? new DownloaderException(DownloadErrorCode.PolicyBlocked, blockReason.GetMessage(), null, blockReason)
                        : new DownloaderException(DownloadErrorCode.InvalidUrl, "Invalid or unsupported URL address.", null, null));
                _dialogs.ShowMessage(friendly);
                return;
            }

            if (isTorrent && torrentSource is not null)
            {
                var torrentFileName = SecurityValidator.SanitizeFileName(torrentSource.DisplayName, "download.bin", 200);
                var torrentCategoryResolved = CategoryRuleEngine.ResolveCategory(torrentFileName, Settings.CategoryExtensionRules);
                var torrentCategories = ((await _repository.GetCategoriesAsync()) ?? Array.Empty<CategoryEntity>()).Select(x => x.Name).ToArray();
                // An exact case-insensitive match wins, then "Compressed" if it exists, then the
                // first stored category, and finally "Compressed" even if it is absent. For
                // example, rule "video" with categories [Video, Music] gives Video, and rule
                // "Docs" with [Music] gives Music.
                var resolvedTorrentCategory = torrentCategories.FirstOrDefault(x => string.Equals(x, torrentCategoryResolved, StringComparison.OrdinalIgnoreCase)) ??
                                              (torrentCategories.Contains("Compressed") ? "Compressed" : torrentCategories.FirstOrDefault() ?? "Compressed");
                // No URI is passed here, so the folder depends only on the file name and the
                // settings.
                var torrentSaveFolder = CategoryRuleEngine.ResolveFolderForFile(torrentFileName, null, Settings);

                var torrentFileInfoVm = new DownloadFileInfoViewModel
                {
                    Address = torrentSource.RawSource,
                    Category = resolvedTorrentCategory,
                    SaveAs = Path.Combine(torrentSaveFolder, torrentFileName),
                    AutoExtractZip = false,
                    IsTorrent = true,
                    TorrentInfoHash = torrentSource.InfoHash,
                    TotalBytes = torrentSource.TotalBytes
                };

                foreach (var category in torrentCategories)
                {
                    torrentFileInfoVm.Categories.Add(category);
                }

                // Metadata comes from the parsed torrent itself, with no network probe.
                torrentFileInfoVm.MetadataLoader = async () =>
                {
                    return new FileProbeResult(torrentFileName, torrentSource.TotalBytes, true, "application/x-bittorrent");
                };

                torrentFileInfoVm.AddCategoryHandler = () => CreateCategoryFromFileInfoAsync(torrentFileInfoVm);

                // A false result from the dialog means the user cancelled, so nothing is created.
                if (!_dialogs.ShowDownloadFileInfo(torrentFileInfoVm))
                {
                    return;
                }

                // "Later" needs a queue; cancelling the picker drops the whole add.
                if (torrentFileInfoVm.Action == "Later")
                {
                    var queues = ((await _repository.GetQueuesAsync()) ?? Array.Empty<QueueEntity>()).Select(x => x.Name).ToArray();
                    var selectedQueue = _dialogs.ShowQueuePicker(queues, torrentFileInfoVm.QueueName);
                    if (selectedQueue is null)
                    {
                        return;
                    }

                    torrentFileInfoVm.QueueName = selectedQueue;
                }

                if (torrentFileInfoVm.RememberCategoryPath)
                {
                    // Copies the category-path map and sets the chosen category to the directory
                    // of the full save path. For example, SaveAs C:\D\Video\a.mkv under Video maps
                    // Video to C:\D\Video. Settings are replaced in memory before saving, so the
                    // change stays even if the save throws.
                    var updatedPaths = new Dictionary<string, string>(Settings.CategoryPaths, StringComparer.OrdinalIgnoreCase)
                    {
                        [torrentFileInfoVm.Category] = Path.GetDirectoryName(Path.GetFullPath(torrentFileInfoVm.SaveAs))!
                    };
                    Settings = Settings with { CategoryPaths = updatedPaths };
                    await _settingsService.SaveAsync(Settings);
                }

                // Only the "Start" action begins the download right away.
                await CreateFromDialogAsync(torrentFileInfoVm, torrentFileInfoVm.Action == "Start");
                return;
            }

            // Regular URL download flow
            Dictionary<string, string>? headers = null;
            // The header is "Basic " plus the Base64 of UTF-8 "login:password"; for example, login
            // a and password b give "Basic YTpi".
            if (useAuthorization)
            {
                var authRaw = $"{login}:{password}";
                var authBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(authRaw));
                headers = new Dictionary<string, string> { ["Authorization"] = $"Basic {authBase64}" };

                // The credentials are stored under the URL's host. A save failure is ignored so
                // the download can still go ahead.
                try
                {
                    await _credentialVault.SaveCredentialAsync(uri!.Host, login!, password!);
                }
                catch { /* Skip save */ }
            }
            else
            {
                // With no explicit credentials, a header stored for this URI is used if one
                // exists.
                var authHeader = await _credentialVault.TryGetAuthorizationHeaderAsync(uri!);
                if (authHeader is not null)
                {
                    headers = new Dictionary<string, string> { ["Authorization"] = authHeader };
                }
            }

            // The name is the unescaped last path segment; for example, /files/my%20report.pdf
            // gives "my report.pdf".
            var fileName = SecurityValidator.SanitizeFileName(Uri.UnescapeDataString(Path.GetFileName(uri!.LocalPath)), "download.bin", 200);
            var resolvedCategory = CategoryRuleEngine.ResolveCategory(fileName, Settings.CategoryExtensionRules);
            var categories = ((await _repository.GetCategoriesAsync()) ?? Array.Empty<CategoryEntity>()).Select(x => x.Name).ToArray();
            var resolved = categories.FirstOrDefault(x => string.Equals(x, resolvedCategory, StringComparison.OrdinalIgnoreCase)) ??
                           (categories.Contains("Compressed") ? "Compressed" : categories.FirstOrDefault() ?? "Compressed");
            var saveFolder = CategoryRuleEngine.ResolveFolderForFile(fileName, uri, Settings);

            // Smart Duplicate Detection
            if (Settings.WarnOnDuplicateDownloads)
            {
                // Items count as completed when their status text equals the localized "Completed"
                // string, so the match is on display text. A null collection counts as empty.
                var completedCandidates = (Items ?? new ObservableCollection<DownloadItemViewModel>())
                    .Where(x => x is not null && x.Status == LocalizationManager.Instance["Completed"])
                    .Select(x => new CompletedDownloadCandidate(x.Url, x.SavePath, x.TotalBytes, null));

                var duplicateResult = SmartDuplicateDetector.CheckForDuplicate(uri, fileName, null, null, completedCandidates, true);
                // Both a duplicate flag and an existing path are needed to prompt. Declining opens
                // the existing file and ends the add.
                if (duplicateResult.IsDuplicate && duplicateResult.ExistingFilePath != null)
                {
                    var prompt = string.Format(LocalizationManager.Instance["DuplicateDownloadPrompt"], duplicateResult.ExistingFilePath);
                    var downloadAnyway = _dialogs.Confirm(prompt);
                    if (!downloadAnyway)
                    {
                        OpenPath(duplicateResult.ExistingFilePath);
                        return;
                    }
                }
            }

            // The credentials and headers travel with the dialog model, so later steps reuse them.
            // Unlike torrents, auto-extract follows the user setting here.
            var vm = new DownloadFileInfoViewModel
            {
                Address = uri.ToString(),
                Category = resolved,
                SaveAs = Path.Combine(saveFolder, fileName),
                Login = login,
                Password = password,
                UseAuthorization = useAuthorization,
                Headers = headers,
                AutoExtractZip = Settings.AutoExtractZipOnComplete
            };

            foreach (var category in categories)
            {
                vm.Categories.Add(category);
            }

            // The probe runs only when the dialog calls the loader, and it sends the same
            // authorization headers.
            vm.MetadataLoader = async () =>
            {
                return await _probe.InspectAsync(uri, headers);
            };

            vm.AddCategoryHandler = () => CreateCategoryFromFileInfoAsync(vm);

            if (!_dialogs.ShowDownloadFileInfo(vm))
            {
                return;
            }

            if (vm.Action == "Later")
            {
                var queues = ((await _repository.GetQueuesAsync()) ?? Array.Empty<QueueEntity>()).Select(x => x.Name).ToArray();
                var selectedQueue = _dialogs.ShowQueuePicker(queues, vm.QueueName);
                if (selectedQueue is null)
                {
                    return;
                }

                vm.QueueName = selectedQueue;
            }

            if (vm.RememberCategoryPath)
            {
                var updatedPaths = new Dictionary<string, string>(Settings.CategoryPaths, StringComparer.OrdinalIgnoreCase)
                {
                    [vm.Category] = Path.GetDirectoryName(Path.GetFullPath(vm.SaveAs))!
                };
                Settings = Settings with { CategoryPaths = updatedPaths };
                await _settingsService.SaveAsync(Settings);
            }

            await CreateFromDialogAsync(vm, vm.Action == "Start");
        }
        catch (Exception ex)
        {
            // Any exception from these steps becomes a user-facing message instead of propagating.
            _dialogs.ShowMessage(ExceptionTranslator.GetUserFriendlyMessage(ex));
        }
    }
}
