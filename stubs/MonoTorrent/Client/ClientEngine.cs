// Stand-in for the MonoTorrent package (not served by any registry here): ClientEngine. Not a peer-to-peer client:
// it keeps the added torrents and their settings, and never connects to trackers or peers.
namespace MonoTorrent.Client;

public enum RemoveMode
{
    CacheDataOnly,
    CacheDataAndDownloadedData
}

public sealed class ClientEngine : IDisposable
{
    private readonly List<TorrentManager> _torrents = new();

    public ClientEngine(EngineSettings settings) => Settings = settings;

    public EngineSettings Settings { get; private set; }

    public IReadOnlyList<TorrentManager> Torrents
    {
        get
        {
            lock (_torrents)
            {
                return _torrents.ToArray();
            }
        }
    }

    public Task<TorrentManager> AddAsync(MagnetLink magnetLink, string saveDirectory, TorrentSettings settings) =>
        Add(new TorrentManager(magnetLink.InfoHashes, null, saveDirectory, settings));

    public Task<TorrentManager> AddAsync(Torrent torrent, string saveDirectory, TorrentSettings settings) =>
        Add(new TorrentManager(torrent.InfoHashes, torrent, saveDirectory, settings));

    private Task<TorrentManager> Add(TorrentManager manager)
    {
        lock (_torrents)
        {
            _torrents.Add(manager);
        }

        return Task.FromResult(manager);
    }

    /// <summary>Stops and forgets a torrent. The stand-in keeps no cache data; downloaded files are deleted on request.</summary>
    public async Task RemoveAsync(TorrentManager manager, RemoveMode mode)
    {
        lock (_torrents)
        {
            _torrents.Remove(manager);
        }

        await manager.StopAsync();
        if (mode == RemoveMode.CacheDataAndDownloadedData)
        {
            foreach (var file in manager.Files.Where(f => File.Exists(f.FullPath)))
            {
                File.Delete(file.FullPath);
            }
        }
    }

    public Task UpdateSettingsAsync(EngineSettings settings)
    {
        Settings = settings;
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        lock (_torrents)
        {
            _torrents.Clear();
        }
    }
}
