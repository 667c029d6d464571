/*
 * Runs BitTorrent downloads for items stored in a download repository by wrapping a MonoTorrent
 * ClientEngine. DownloadTorrentAsync resolves the item's source, adds or reuses a TorrentManager
 * and registers it under the item id. It then polls the manager every 400 ms, reporting progress
 * each pass and saving progress and fast-resume data about every 2 seconds, until the torrent
 * completes, errors or is cancelled. The _managers map is the shared state: the pause, stop,
 * speed-limit and remove methods act only on ids that DownloadTorrentAsync has registered. Speed
 * limits arrive in KiB/s and are multiplied by 1024 to give bytes per second.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using MonoTorrent;
using MonoTorrent.Client;

namespace LanmeTro.Downloader.Core;

public sealed class TorrentDownloadEngine : IDisposable
{
    private readonly LanmeTro.Downloader.Data.DownloadRepository _repository;
    private readonly DownloaderSettings _settings;
    private readonly ClientEngine _engine;
    /// <summary>
    /// Maps repository download ids to their managers. Entries are added only in
    /// DownloadTorrentAsync and removed only in RemoveTorrentAsync, so control calls for an unknown
    /// id do nothing.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TorrentManager> _managers = new();
    private bool _disposed;

    public TorrentDownloadEngine(LanmeTro.Downloader.Data.DownloadRepository repository, DownloaderSettings settings)
    {
        _repository = repository;
        _settings = settings;

        // The cache folder is created before the engine is built so that the engine's
        // CacheDirectory already exists.
        var cacheDir = Path.Combine(settings.TemporaryDirectory, ".torrent_cache");
        Directory.CreateDirectory(cacheDir);

        var engineSettings = new EngineSettingsBuilder
        {
            CacheDirectory = cacheDir,
            AllowPortForwarding = true,
            AutoSaveLoadFastResume = false
        };

        // Only a positive global limit is applied here. For example, 500 KiB/s becomes 512,000
        // bytes/s.
        if (settings.GlobalSpeedLimitKbps.HasValue && settings.GlobalSpeedLimitKbps.Value > 0)
        {
            engineSettings.MaximumDownloadRate = settings.GlobalSpeedLimitKbps.Value * 1024;
        }

        _engine = new ClientEngine(engineSettings.ToSettings());
    }

    public async Task<Guid> DownloadTorrentAsync(LanmeTro.Downloader.Data.DownloadItemEntity item, IProgress<TorrentProgressReport>? progress = null, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Directory.CreateDirectory(item.TempFolder);

        var torrentPath = Path.Combine(item.TempFolder, "source.torrent");
        var rawSource = item.Url;
        ParsedTorrentSource? parsedSource = null;

        // Sources are tried in order: item.Url first, then a cached source.torrent, then the
        // stored magnet URI. A fallback runs only when parseBlock is null. A non-null block means
        // the source was rejected, and no other source is tried.
        if (!TorrentParser.TryParseTorrentSource(rawSource, out parsedSource, out var parseBlock))
        {
            if (parseBlock == null && File.Exists(torrentPath))
            {
                rawSource = torrentPath;
                TorrentParser.TryParseTorrentSource(rawSource, out parsedSource, out parseBlock);
            }
            else if (parseBlock == null && !string.IsNullOrWhiteSpace(item.TorrentMagnetUri))
            {
                rawSource = item.TorrentMagnetUri!;
                TorrentParser.TryParseTorrentSource(rawSource, out parsedSource, out parseBlock);
            }
        }

        // Every unresolved source is reported as EthicalPolicyBlocked, with the block's message
        // when there is one.
        if (parsedSource == null)
        {
            throw new DownloaderException(
                DownloadErrorCode.EthicalPolicyBlocked,
                parseBlock?.GetMessage() ?? "Invalid or unauthorized BitTorrent source.",
                null,
                parseBlock);
        }

        // A local .torrent file is copied into the temp folder so that a later call can use the
        // source.torrent fallback. The full-path comparison stops the cached copy from being
        // copied onto itself. Copy failures are ignored.
        if (!parsedSource.IsMagnet && File.Exists(parsedSource.RawSource))
        {
            try
            {
                if (!string.Equals(Path.GetFullPath(parsedSource.RawSource), Path.GetFullPath(torrentPath), StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(parsedSource.RawSource, torrentPath, true);
                }
            }
            catch
            {
            }
        }

        var expectedFinalPath = Path.GetFullPath(item.SavePath);
        // Content is saved into the parent directory of SavePath. When SavePath is an existing
        // directory that has no parent, such as a root, the path itself is used.
        var saveDirectory = Directory.Exists(expectedFinalPath) ? (Path.GetDirectoryName(expectedFinalPath) ?? expectedFinalPath) : Path.GetDirectoryName(expectedFinalPath);
        Directory.CreateDirectory(saveDirectory!);

        var fastResumePath = Path.Combine(item.TempFolder, "fastresume.bin");
        FastResume? fastResume = null;
        if (File.Exists(fastResumePath))
        {
            // If TryLoad fails, fastResume stays null and the download starts without resume data.
            FastResume.TryLoad(fastResumePath, out fastResume);
        }

        TorrentManager manager;
        // A manager is reused in this order: the one registered for this id, then an engine
        // torrent with the same info hashes, then a newly added one. Fast-resume data is applied
        // only to newly added managers.
        if (!_managers.TryGetValue(item.Id, out manager!))
        {
            var existing = _engine.Torrents.FirstOrDefault(t => t.InfoHashes == (parsedSource.IsMagnet ? parsedSource.Magnet.InfoHashes : parsedSource.Torrent.InfoHashes));
            if (existing != null)
            {
                manager = existing;
            }
            else
            {
                var torrentSettingsBuilder = new TorrentSettingsBuilder();
                // The per-torrent limit uses the same KiB-to-bytes conversion and applies only
                // when it is positive.
                if (item.SpeedLimitKbps.HasValue && item.SpeedLimitKbps.Value > 0)
                {
                    torrentSettingsBuilder.MaximumDownloadRate = item.SpeedLimitKbps.Value * 1024;
                }

                if (parsedSource.IsMagnet)
                {
                    manager = await _engine.AddAsync(parsedSource.Magnet, saveDirectory!, torrentSettingsBuilder.ToSettings());
                }
                else
                {
                    manager = await _engine.AddAsync(parsedSource.Torrent, saveDirectory!, torrentSettingsBuilder.ToSettings());
                }

                if (fastResume != null)
                {
                    try
                    {
                        await manager.LoadFastResumeAsync(fastResume);
                    }
                    catch
                    {
                    }
                }
            }

            // Registering the manager here makes the id visible to the pause, stop, speed-limit
            // and remove methods.
            _managers[item.Id] = manager;
        }

        // This waits up to 40 × 100 ms, or 4 seconds, for a manager that is still stopping.
        // Without the wait, the state check below would see Stopping and would not restart the
        // manager.
        for (var waitAttempt = 0; waitAttempt < 40 && manager.State == TorrentState.Stopping; waitAttempt++)
        {
            await Task.Delay(100, cancellationToken);
        }

        var infoHash = manager.InfoHashes.V1OrV2.ToHex();
        // The magnet URI is stored only for magnet sources. rawSource may already be the fallback
        // magnet at this point.
        await _repository.UpdateTorrentMetadataAsync(item.Id, infoHash, parsedSource.IsMagnet ? rawSource : null, cancellationToken);
        await _repository.SetStateAsync(item.Id, LanmeTro.Downloader.Data.StoredDownloadStatus.Preparing, null, cancellationToken);

        // A manager that is already running, for example a reused one, is left as it is.
        if (manager.State is TorrentState.Stopped or TorrentState.Paused or TorrentState.Error)
        {
            await manager.StartAsync();
        }

        // The upload count from earlier runs is added to this session's DataBytesSent so the total
        // upload figure carries over.
        var previouslyUploadedBytes = item.UploadedBytes;
        var lastProgressUpdate = DateTime.UtcNow;

        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Before metadata arrives, the stored TotalBytes is used instead of the torrent
                // size.
                var totalBytes = manager.Torrent?.Size ?? item.TotalBytes;
                long downloadedBytes;
                // A complete torrent reports its full size. When the size is unknown, the larger
                // of the stored bytes and the received bytes is used.
                if (manager.State == TorrentState.Seeding || (manager.HasMetadata && manager.Complete))
                {
                    downloadedBytes = totalBytes ?? Math.Max(item.DownloadedBytes, manager.Monitor.DataBytesReceived);
                }
                else if (totalBytes is > 0 && manager.HasMetadata)
                {
                    // The percentage is capped at 99.99 so that only the completion branch can
                    // report 100%. For example, with a total of 1,000,000 bytes and progress of
                    // 42.5%, the estimate is 425,000. A larger stored value wins but is capped at
                    // 999,999, so reported progress does not drop after a restart.
                    var percent = Math.Clamp(Math.Max(manager.Progress, manager.PartialProgress), 0, 99.99);
                    var estimated = (long)Math.Round(percent / 100d * totalBytes.Value);
                    downloadedBytes = Math.Max(estimated, Math.Min(totalBytes.Value - 1, item.DownloadedBytes));
                }
                else
                {
                    downloadedBytes = Math.Max(item.DownloadedBytes, manager.Monitor.DataBytesReceived);
                }

                var uploadedBytesValue = previouslyUploadedBytes + manager.Monitor.DataBytesSent;
                var downloadRate = manager.Monitor.DownloadRate;
                var uploadRate = manager.Monitor.UploadRate;
                var seeds = manager.Peers.Seeds;
                var leechers = manager.Peers.Leechs;

                // MonoTorrent states are mapped to the status strings shown to users. Stopped and
                // Paused both map to "Paused".
                var statusString = manager.State switch
                {
                    TorrentState.Seeding => "Completed",
                    TorrentState.Downloading => "Downloading",
                    TorrentState.Metadata => "Connecting", // map Metadata fetch to Connecting state!
                    TorrentState.Hashing => "Assembling",
                    TorrentState.Stopped => "Paused",
                    TorrentState.Paused => "Paused",
                    _ => manager.State.ToString()
                };

                var report = new TorrentProgressReport(
                    downloadedBytes,
                    totalBytes,
                    statusString,
                    uploadedBytesValue,
                    downloadRate,
                    uploadRate,
                    seeds,
                    leechers,
                    infoHash);

                progress?.Report(report);

                // Reports go out on every pass of the loop, about every 400 ms. Repository writes
                // and fast-resume saves are limited to one every 2 seconds or more.
                if ((DateTime.UtcNow - lastProgressUpdate).TotalSeconds >= 2)
                {
                    lastProgressUpdate = DateTime.UtcNow;

                    await _repository.UpdateTorrentProgressAsync(item.Id, downloadedBytes, uploadedBytesValue, totalBytes, seeds, leechers, cancellationToken);

                    if (manager.HasMetadata)
                    {
                        try
                        {
                            var resume = await manager.SaveFastResumeAsync();
                            using var fileStream = File.Create(fastResumePath);
                            resume.Encode(fileStream);
                        }
                        catch
                        {
                        }
                    }
                }

                // On completion the method saves final progress, marks the item Completed, saves
                // resume data and stops the manager, so seeding does not continue. It then applies
                // Mark of the Web and sends a last report with a download rate of 0.
                if (manager.State == TorrentState.Seeding || (manager.HasMetadata && manager.Complete))
                {
                    downloadedBytes = totalBytes ?? downloadedBytes;
                    await _repository.UpdateTorrentProgressAsync(item.Id, downloadedBytes, uploadedBytesValue, totalBytes, seeds, leechers, cancellationToken);
                    await _repository.SetStateAsync(item.Id, LanmeTro.Downloader.Data.StoredDownloadStatus.Completed, null, cancellationToken);

                    if (manager.HasMetadata)
                    {
                        try
                        {
                            var resume = await manager.SaveFastResumeAsync();
                            using var fileStream = File.Create(fastResumePath);
                            resume.Encode(fileStream);
                        }
                        catch
                        {
                        }
                    }

                    try
                    {
                        await manager.StopAsync();
                    }
                    catch { }

                    if (_settings.ApplyMarkOfTheWeb)
                    {
                        try
                        {
                            // originalUri stays null when Url is not an absolute URI, for example
                            // a local file path, and it is passed on as null.
                            Uri.TryCreate(item.Url, UriKind.Absolute, out var originalUri);
                            // The mark is applied to each torrent file that exists on disk. If the
                            // manager lists no files, it is applied to SavePath instead.
                            if (manager.Files != null && manager.Files.Count > 0)
                            {
                                foreach (var f in manager.Files)
                                {
                                    if (File.Exists(f.FullPath))
                                    {
                                        MarkOfTheWebService.TryApplyMarkOfTheWeb(f.FullPath, originalUri, null, true);
                                    }
                                }
                            }
                            else if (File.Exists(item.SavePath))
                            {
                                MarkOfTheWebService.TryApplyMarkOfTheWeb(item.SavePath, originalUri, null, true);
                            }
                        }
                        catch
                        {
                        }
                    }

                    progress?.Report(new TorrentProgressReport(
                        downloadedBytes,
                        totalBytes,
                        "Completed",
                        uploadedBytesValue,
                        0,
                        uploadRate,
                        seeds,
                        leechers,
                        infoHash));

                    break;
                }

                // CancellationToken.None makes sure the Paused state and failure message are
                // written even if the caller's token is cancelled. The IOException that follows is
                // not caught by the cancellation handler below, so the manager is not stopped
                // here.
                if (manager.State == TorrentState.Error)
                {
                    const string failure = "The torrent stopped with an error (disk or tracker failure).";
                    await _repository.SetStateAsync(item.Id, LanmeTro.Downloader.Data.StoredDownloadStatus.Paused, failure, CancellationToken.None);
                    throw new IOException(failure);
                }

                await Task.Delay(400, cancellationToken);
            }
        }
        catch (OperationCanceledException ex)
        {
            // On cancellation the method saves resume data, stops the manager and marks the item
            // Paused, using CancellationToken.None so the write still happens. It then rethrows
            // the exception.
            if (manager.HasMetadata)
            {
                try
                {
                    var resume = await manager.SaveFastResumeAsync();
                    using var fileStream = File.Create(fastResumePath);
                    resume.Encode(fileStream);
                }
                catch
                {
                }
            }

            await manager.StopAsync();
            await _repository.SetStateAsync(item.Id, LanmeTro.Downloader.Data.StoredDownloadStatus.Paused, null, CancellationToken.None);
            // Capture(ex).Throw() rethrows the cancellation with its original stack trace kept.
            ExceptionDispatchInfo.Capture(ex).Throw();
        }

        return item.Id;
    }

    /// <summary>
    /// Pauses the registered manager and records Paused. An unknown id is ignored.
    /// </summary>
    public async Task PauseTorrentAsync(Guid downloadId)
    {
        if (_managers.TryGetValue(downloadId, out var manager))
        {
            await manager.PauseAsync();
            await _repository.SetStateAsync(downloadId, LanmeTro.Downloader.Data.StoredDownloadStatus.Paused, null);
        }
    }

    /// <summary>
    /// Stopping records Cancelled but leaves the manager in both _managers and the engine. Only
    /// RemoveTorrentAsync removes it from them.
    /// </summary>
    public async Task StopTorrentAsync(Guid downloadId)
    {
        if (_managers.TryGetValue(downloadId, out var manager))
        {
            await manager.StopAsync();
            await _repository.SetStateAsync(downloadId, LanmeTro.Downloader.Data.StoredDownloadStatus.Cancelled, null);
        }
    }

    /// <summary>
    /// A positive value sets a limit, and null or zero clears it to 0. A negative value matches
    /// neither branch and leaves the current limit unchanged. The settings update is started but
    /// not awaited.
    /// </summary>
    public void UpdateTorrentSpeedLimit(Guid downloadId, int? maxDownloadKbps, int? maxUploadKbps = null)
    {
        if (_managers.TryGetValue(downloadId, out var manager))
        {
            var builder = new TorrentSettingsBuilder(manager.Settings);
            if (maxDownloadKbps.HasValue && maxDownloadKbps.Value > 0)
            {
                builder.MaximumDownloadRate = maxDownloadKbps.Value * 1024;
            }
            else if (maxDownloadKbps == 0 || !maxDownloadKbps.HasValue)
            {
                builder.MaximumDownloadRate = 0;
            }

            if (maxUploadKbps.HasValue && maxUploadKbps.Value > 0)
            {
                builder.MaximumUploadRate = maxUploadKbps.Value * 1024;
            }
            else if (maxUploadKbps == 0 || !maxUploadKbps.HasValue)
            {
                builder.MaximumUploadRate = 0;
            }

            _ = manager.UpdateSettingsAsync(builder.ToSettings());
        }
    }

    /// <summary>
    /// Unlike the per-torrent method, any null, zero or negative value here sets the limit to 0.
    /// The update is not awaited.
    /// </summary>
    public void UpdateGlobalSpeedLimit(int? maxDownloadKbps, int? maxUploadKbps = null)
    {
        var builder = new EngineSettingsBuilder(_engine.Settings);
        builder.MaximumDownloadRate = (maxDownloadKbps.HasValue && maxDownloadKbps.Value > 0) ? maxDownloadKbps.Value * 1024 : 0;
        builder.MaximumUploadRate = (maxUploadKbps.HasValue && maxUploadKbps.Value > 0) ? maxUploadKbps.Value * 1024 : 0;
        _ = _engine.UpdateSettingsAsync(builder.ToSettings());
    }

    /// <summary>
    /// The id is removed from the map before the engine removal runs. deleteData decides whether
    /// downloaded files are deleted along with the cache data.
    /// </summary>
    public async Task RemoveTorrentAsync(Guid downloadId, bool deleteData = false)
    {
        if (_managers.TryRemove(downloadId, out var manager))
        {
            await _engine.RemoveAsync(manager, deleteData ? RemoveMode.CacheDataAndDownloadedData : RemoveMode.CacheDataOnly);
        }
    }

    /// <summary>
    /// A second call does nothing. _managers is not cleared, but later DownloadTorrentAsync calls
    /// throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _engine.Dispose();
    }
}
