using System.ComponentModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.App.Services;
using LanmeTro.Downloader.App.Helpers;
using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.Data;

namespace LanmeTro.Downloader.App.ViewModels;

/// <summary>
/// View model of the main window that coordinates creating, benchmarking and starting downloads.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Pops up the Batch Add dialog, takes the resolved addresses
    /// and creates a download for each address permitted by policy.
    /// </summary>
    /// <returns>A task representing the asynchronous batch download setup process.</returns>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task BatchDownloadAsync()
    {
        if (_dialogs is null)
        {
            return;
        }

        try
        {
            string clipboardText = GetSafeClipboardText();
            BatchDownloadViewModel? batchModel = _dialogs.ShowBatchDownload(clipboardText);
            if (batchModel is null || batchModel.ResolvedUris.Count == 0)
            {
                return;
            }

            List<Uri> validUris = new List<Uri>();
            int skippedPolicyCount = 0;
            // Only the ethical/authorized check filters here. Addresses that pass are still
            // checked again inside CreateQuickDownloadAsync.
            foreach (Uri uri in batchModel.ResolvedUris)
            {
                if (SecurityValidator.IsEthicalAndAuthorizedUri(uri, out _))
                {
                    validUris.Add(uri);
                }
                else
                {
                    skippedPolicyCount++;
                }
            }

            int addedCount = 0;
            // Adds run one after another, and each one may wait for a probe. An add that fails
            // returns null and shows its own message, so it is not counted as added and not
            // counted as skipped.
            foreach (Uri uri in validUris)
            {
                if (await CreateQuickDownloadAsync(uri, startNow: batchModel.StartImmediately) is not null)
                {
                    addedCount++;
                }
            }

            // skippedPolicyCount covers only links rejected by the first policy check above.
            if (skippedPolicyCount > 0)
            {
                string skipReportMessage = string.Format(LocalizationManager.Instance["BatchLinksSkippedPolicy"], skippedPolicyCount);
                StatusText = $"Added {addedCount} download(s) ({skipReportMessage})";
                _dialogs.ShowMessage(skipReportMessage);
            }
            else
            {
                StatusText = $"Added {addedCount} download(s).";
            }
        }
        catch (Exception ex)
        {
            _dialogs?.ShowMessage(ExceptionTranslator.GetUserFriendlyMessage(ex));
        }
    }

    /// <summary>
    /// Benchmarks the latency and transfer speed of the selected download's server and its mirrors,
    /// switches to the fastest reachable mirror and shows a report.
    /// </summary>
    /// <returns>A task representing the asynchronous server benchmark execution.</returns>
    [RelayCommand(CanExecute = nameof(CanBenchmarkServer))]
    private async Task ServerBenchmarkAsync()
    {
        if (SelectedItem is null || _dialogs is null)
        {
            _dialogs?.ShowMessage(LocalizationManager.Instance["SelectDownload"]);
            return;
        }

        // A URL that is not HTTP(S), such as a magnet or local torrent, ends the benchmark
        // silently.
        if (!SecurityValidator.IsSafeHttpUri(SelectedItem.Url, out Uri? uri))
        {
            return;
        }

        try
        {
            StatusText = $"Testing server latency & transfer speed for {uri!.Host}...";
            // The current address is always the first candidate, followed by any mirrors.
            var candidates = new List<Uri> { uri };
            if (SelectedItem.MirrorUris is not null && SelectedItem.MirrorUris.Count > 0)
            {
                candidates.AddRange(SelectedItem.MirrorUris);
            }

            using var serverBenchmarkService = new ServerBenchmarkService();
            IReadOnlyList<MirrorBenchmarkResult> results = await serverBenchmarkService.BenchmarkMirrorsAsync(candidates);

            if (results.Count == 0)
            {
                return;
            }

            // The first result is treated as the fastest, so the order of the results decides
            // which mirror wins.
            MirrorBenchmarkResult fastest = results[0];
            // The item switches only when the winner is reachable and is a different URI. The
            // remaining reachable results become the new mirror list, which can include the old
            // primary address. Unreachable ones are dropped.
            if (fastest.IsReachable && results.Count > 1 && !fastest.MirrorUri.Equals(uri))
            {
                SelectedItem.Url = fastest.MirrorUri.AbsoluteUri;
                SelectedItem.MirrorUris = results.Skip(1)
                                                 .Where(x => x.IsReachable)
                                                 .Select(x => x.MirrorUri)
                                                 .ToList();
            }

            var resultLines = results.Select((r, idx) =>
            {
                if (!r.IsReachable)
                {
                    return $"{idx + 1}. {r.MirrorUri.Host} — Unreachable ({r.ErrorMessage})";
                }

                return $"{idx + 1}. {r.MirrorUri.Host} — {r.LatencyMs:0.0} ms · ~{r.EstimatedSpeedKbps:0.0} KB/s · Ranges: {(r.SupportsRanges ? "Yes" : "No")}";
            });

            StatusText = fastest.IsReachable
                ? $"Server benchmark: {fastest.LatencyMs:0.0} ms · ~{fastest.EstimatedSpeedKbps:0.0} KB/s ({fastest.MirrorUri.Host})"
                : $"Server unreachable ({fastest.MirrorUri.Host})";

            _dialogs.ShowMessage($"Server Speed & Latency Benchmark — LanmeTro\n\n{string.Join("\n", resultLines)}");
        }
        catch (Exception ex)
        {
            _dialogs.ShowMessage(ex.Message);
        }
    }

    /// <summary>
    /// Creates a new download item from a user-specified address and either starts it or queues it.
    /// Validates magnet and .torrent sources before accepting them.
    /// </summary>
    /// <param name="info">The dialog information specifying target URL, save path, and torrent status.</param>
    /// <param name="startNow">If <c>true</c>, download starts immediately. Otherwise, enters the queue.</param>
    /// <returns>A task representing the asynchronous download initiation process.</returns>
    public async Task CreateFromDialogAsync(DownloadFileInfoViewModel info, bool startNow)
    {
        try
        {
            ParsedTorrentSource? parsedTorrent = null;
            // A source counts as a torrent when the dialog flag is set or the address itself looks
            // like one. Torrent sources go through torrent parsing in place of the URL ingress
            // filter.
            bool isTorrentSource = info.IsTorrent || TorrentParser.IsTorrentSource(info.Address);

            if (isTorrentSource)
            {
                if (!TorrentParser.TryParseTorrentSource(info.Address, out parsedTorrent, out PolicyBlockReason? blockReason))
                {
                    string msg = ExceptionTranslator.GetUserFriendlyMessage(blockReason != null ? new DownloaderException(DownloadErrorCode.InvalidUrl, blockReason.GetMessage(), policyReason: blockReason) : new DownloaderException(DownloadErrorCode.UnsupportedProtocol, "Invalid or unauthorized BitTorrent source."));
                    StatusText = msg;
                    _dialogs?.ShowMessage(msg);
                    return;
                }
            }
            else if (!IngressPolicyFilter.IsUrlAllowed(info.Address, out _, out PolicyBlockReason? urlBlockReason))
            {
                string msg = ExceptionTranslator.GetUserFriendlyMessage(urlBlockReason != null ? new DownloaderException(DownloadErrorCode.InvalidUrl, urlBlockReason.GetMessage(), policyReason: urlBlockReason) : new DownloaderException(DownloadErrorCode.UnsupportedProtocol, "Invalid or unsupported URL address."));
                StatusText = msg;
                _dialogs?.ShowMessage(msg);
                return;
            }

            string fullSavePath = Path.GetFullPath(info.SaveAs);
            // The target directory is created before the collision check, so the check runs
            // against a folder that exists.
            _ = Directory.CreateDirectory(Path.GetDirectoryName(fullSavePath)!);
            // A path used by another item or file gets a numbered variant rather than overwriting
            // it.
            if (IsSavePathTaken(fullSavePath))
            {
                fullSavePath = NextNumberedPath(fullSavePath);
            }

            // Anchor the temporary chunk folder to the destination disk.
            Guid downloadId = Guid.NewGuid();
            // File name without extension plus the 32-digit "N" form of the id. For example,
            // "setup.exe" gives "setup_<32 hex digits>", which stays unique even for items with
            // equal names.
            string uniqueTempFolderName = $"{Path.GetFileNameWithoutExtension(fullSavePath)}_{downloadId:N}";
            // Torrent sources always use the configured temporary directory. Other downloads let
            // the disk-space check pick a folder from the expected size.
            string temporaryDirectory = isTorrentSource
                ? Path.Combine(Settings.TemporaryDirectory, uniqueTempFolderName)
                : DiskSpaceValidator.ResolveOptimalTempFolder(fullSavePath, Settings.TemporaryDirectory, uniqueTempFolderName, info.TotalBytes);

            // Keep a copy of the source .torrent file in the temporary folder
            if (isTorrentSource && parsedTorrent != null && !parsedTorrent.IsMagnet && File.Exists(parsedTorrent.RawSource))
            {
                // Best-effort copy. A failure here is ignored and does not stop the download from
                // being created.
                try
                {
                    _ = Directory.CreateDirectory(temporaryDirectory);
                    string embeddedTorrentBackup = Path.Combine(temporaryDirectory, "source.torrent");
                    File.Copy(parsedTorrent.RawSource, embeddedTorrentBackup, true);
                }
                catch { }
            }

            // Persist torrent sources and magnet URIs as-is
            string effectiveSourceUri = isTorrentSource && parsedTorrent != null ? parsedTorrent.RawSource : info.Address;

            // Construct database entity
            DownloadItemEntity entity = new DownloadItemEntity
            {
                Id = downloadId,
                Url = effectiveSourceUri,
                SavePath = fullSavePath,
                TempFolder = temporaryDirectory,
                Category = info.Category,
                QueueName = info.QueueName,
                Description = info.Description,
                TotalBytes = info.TotalBytes,
                ResumeCapability = info.SupportsRanges,
                MaxConnections = Settings.DefaultConnections,
                Status = StoredDownloadStatus.Queued.ToString(),
                IsTorrent = isTorrentSource,
                TorrentInfoHash = info.TorrentInfoHash ?? parsedTorrent?.InfoHash,
                TorrentMagnetUri = (effectiveSourceUri.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase)) ? effectiveSourceUri : null
            };

            // Persist the entity
            await _repository.AddAsync(entity);

            // A blank expected hash is stored as null, and any other value is trimmed.
            DownloadItemViewModel downloadItem = new DownloadItemViewModel(entity)
            {
                RequestHeaders = info.Headers,
                ExpectedHash = string.IsNullOrWhiteSpace(info.ExpectedHash) ? null : info.ExpectedHash.Trim(),
                AutoExtractZip = info.AutoExtractZip
            };

            // New items go to the top of the list and become the selection.
            Items.Insert(0, downloadItem);
            SelectedItem = downloadItem;
            StatusText = startNow ? LocalizationManager.Instance["Connecting"] : LocalizationManager.Instance["Queued"];

            if (startNow)
            {
                await ProcessAsync(downloadItem);
            }
        }
        catch (Exception ex)
        {
            string errorMessage = ExceptionTranslator.GetUserFriendlyMessage(ex);
            StatusText = errorMessage;
            _dialogs?.ShowMessage(errorMessage);
        }
    }

    /// <summary>
    /// Creates a new download item from the quick actions flow and either starts it or queues it.
    /// Resolves the category and destination folder from the file name.
    /// </summary>
    /// <param name="uri">Absolute web or local file address for downloading.</param>
    /// <param name="requestedFileName">Explicit target file name override.</param>
    /// <param name="destinationFolder">Explicit folder override.</param>
    /// <param name="queueName">Assigned queue name target.</param>
    /// <param name="startNow">If <c>true</c>, download starts immediately. Otherwise, enters the waiting queue.</param>
    /// <param name="headers">Optional raw HTTP request headers.</param>
    /// <param name="description">Optional description.</param>
    /// <returns>A task containing the created download view model item, or <c>null</c>.</returns>
    public async Task<DownloadItemViewModel?> CreateQuickDownloadAsync(Uri uri, string? requestedFileName = null, string? destinationFolder = null, string queueName = "Main queue", bool startNow = false, IReadOnlyDictionary<string, string>? headers = null, string? description = null)
    {
        try
        {
            // Detect a magnet link or a local .torrent file
            string rawUriString = uri.Scheme.Equals(Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase) ? uri.LocalPath : uri.OriginalString;
            // A failed parse with a block reason leaves isTorrentSource false but sets
            // earlyEthicalBlock. The check below rejects such sources even when the URL filter
            // would allow them.
            bool isTorrentSource = TorrentParser.TryParseTorrentSource(rawUriString, out ParsedTorrentSource? parsedTorrent, out PolicyBlockReason? earlyEthicalBlock);

            // Other addresses must pass the ingress policy filter
            if (!isTorrentSource && !IngressPolicyFilter.IsUriAllowed(uri, out _))
            {
                // Returns null silently, unlike the dialog flow, so batch callers can count
                // rejections themselves.
                return null;
            }

            if (earlyEthicalBlock != null)
            {
                return null; // Blocked by ethical standards (Policy)
            }

            long? contentLength = null;
            bool supportsRanges = false;
            string? etag = null;
            DateTimeOffset? lastModified = null;

            string resolvedFileName;
            if (isTorrentSource && parsedTorrent != null)
            {
                // An explicit name always wins over the torrent display name or the probed name.
                string rawFileName = string.IsNullOrWhiteSpace(requestedFileName) ? parsedTorrent.DisplayName : requestedFileName!;
                resolvedFileName = SecurityValidator.SanitizeFileName(rawFileName, "download.bin", 200);
                contentLength = parsedTorrent.TotalBytes;
            }
            else
            {
                // Only non-torrent sources are probed. Torrents have no ETag, Last-Modified or
                // range data and keep supportsRanges false.
                FileProbeResult probe = await _probe.InspectAsync(uri, headers);
                string rawFileName = string.IsNullOrWhiteSpace(requestedFileName) ? probe.FileName : requestedFileName!;
                resolvedFileName = SecurityValidator.SanitizeFileName(rawFileName, "download.bin", 200);
                contentLength = probe.Size;
                supportsRanges = probe.SupportsRanges;
                etag = probe.ETag;
                lastModified = probe.LastModified;
            }

            // Automatic categorization via CategoryRuleEngine
            string category = CategoryRuleEngine.ResolveCategory(resolvedFileName, Settings.CategoryExtensionRules);
            
            IReadOnlyList<CategoryEntity> categories = await _repository.GetCategoriesAsync();
            string[] categoryNames = (categories ?? Array.Empty<CategoryEntity>()).Select(x => x.Name).ToArray();
            // The engine's category is matched case-insensitively against stored names. An unknown
            // category falls back as in the integration flow: "Compressed", then the first name,
            // then "Compressed".
            string matchedCategory = categoryNames.FirstOrDefault(n => string.Equals(n, category, StringComparison.OrdinalIgnoreCase))
                ?? (categoryNames.Contains("Compressed") ? "Compressed" : categoryNames.FirstOrDefault() ?? "Compressed");

            string resolvedFolder;
            if (!string.IsNullOrWhiteSpace(destinationFolder))
            {
                resolvedFolder = destinationFolder!;
            }
            else
            {
                resolvedFolder = CategoryRuleEngine.ResolveFolderForFile(
                    resolvedFileName, 
                    isTorrentSource ? null : uri, 
                    Settings);
            }
            
            // The folder must exist before the destination path is resolved and collision-checked.
            _ = Directory.CreateDirectory(resolvedFolder);
            
            // ABSOLUTE PATH SANITIZATION & PATH TRAVERSAL SANDBOX
            string fullSavePath = SecurityValidator.EnsureSafeDestinationPath(resolvedFolder, resolvedFileName);
            if (IsSavePathTaken(fullSavePath))
            {
                fullSavePath = NextNumberedPath(fullSavePath);
            }
            
            // Anchor the temporary chunk folder to the destination disk.
            Guid downloadId = Guid.NewGuid();
            string uniqueTempFolderName = $"{Path.GetFileNameWithoutExtension(fullSavePath)}_{downloadId:N}";
            string temporaryChunkFolder = isTorrentSource
                ? Path.Combine(Settings.TemporaryDirectory, uniqueTempFolderName)
                : DiskSpaceValidator.ResolveOptimalTempFolder(fullSavePath, Settings.TemporaryDirectory, uniqueTempFolderName, contentLength);

            // Keep a copy of the source .torrent file in the temporary folder
            if (isTorrentSource && parsedTorrent != null && !parsedTorrent.IsMagnet && File.Exists(parsedTorrent.RawSource))
            {
                try
                {
                    _ = Directory.CreateDirectory(temporaryChunkFolder);
                    string embeddedTorrentBackup = Path.Combine(temporaryChunkFolder, "source.torrent");
                    File.Copy(parsedTorrent.RawSource, embeddedTorrentBackup, true);
                }
                catch { }
            }

            string effectiveSourceUri = isTorrentSource && parsedTorrent != null ? parsedTorrent.RawSource : uri.AbsoluteUri;

            DownloadItemEntity entity = new DownloadItemEntity
            {
                Id = downloadId,
                Url = effectiveSourceUri,
                Referer = headers?.TryGetValue("Referer", out string? refVal) == true ? refVal : null,
                UserAgent = headers?.TryGetValue("User-Agent", out string? uaVal) == true ? uaVal : null,
                SavePath = fullSavePath,
                TempFolder = temporaryChunkFolder,
                Category = matchedCategory,
                QueueName = queueName,
                Description = description ?? "",
                TotalBytes = contentLength,
                ResumeCapability = supportsRanges,
                MaxConnections = Settings.DefaultConnections,
                ETag = etag,
                LastModified = lastModified,
                Status = StoredDownloadStatus.Queued.ToString(),
                IsTorrent = isTorrentSource,
                TorrentInfoHash = parsedTorrent?.InfoHash,
                TorrentMagnetUri = (isTorrentSource && parsedTorrent?.IsMagnet == true) ? effectiveSourceUri : null
            };

            await _repository.AddAsync(entity);

            DownloadItemViewModel item = new DownloadItemViewModel(entity)
            {
                RequestHeaders = headers
            };

            Items.Insert(0, item);
            SelectedItem = item;
            StatusText = startNow ? LocalizationManager.Instance["Connecting"] : LocalizationManager.Instance["Queued"];

            if (startNow)
            {
                await ProcessAsync(item);
            }

            return item;
        }
        catch (Exception ex)
        {
            string errorMessage = ExceptionTranslator.GetUserFriendlyMessage(ex);
            StatusText = errorMessage;
            _dialogs?.ShowMessage(errorMessage);
            return null;
        }
    }
}
