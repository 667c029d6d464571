// Stand-in for the MonoTorrent package (not served by any registry here): TorrentManager. It goes through the states a
// torrent goes through and hash-checks the files already on disk, but it reaches no peers: it receives and sends nothing.
namespace MonoTorrent.Client;

public enum TorrentState
{
    Stopped,
    Stopping,
    Paused,
    Hashing,
    Metadata,
    Downloading,
    Seeding,
    Error
}

/// <summary>A file of a torrent at its place under the save directory.</summary>
public sealed record TorrentManagerFile(string FullPath);

/// <summary>Transfer counters. No peer is ever reached, so nothing is received or sent.</summary>
public sealed class ConnectionMonitor
{
    public long DataBytesReceived => 0;
    public long DataBytesSent => 0;
    public long DownloadRate => 0;
    public long UploadRate => 0;
}

/// <summary>Peer counts. No tracker or peer is ever contacted, so there are none.</summary>
public sealed class PeerCounts
{
    public int Seeds => 0;
    public int Leechs => 0;
}

public sealed class TorrentManager
{
    private readonly string _saveDirectory;
    private bool[] _verifiedPieces;

    internal TorrentManager(InfoHashes infoHashes, Torrent? torrent, string saveDirectory, TorrentSettings settings)
    {
        InfoHashes = infoHashes;
        Torrent = torrent;
        Settings = settings;
        _saveDirectory = saveDirectory;
        _verifiedPieces = new bool[torrent?.PieceCount ?? 0];
        Files = torrent?.Files.Select(f => new TorrentManagerFile(Path.GetFullPath(Path.Combine(saveDirectory, f.Path)))).ToList() ?? [];
    }

    public InfoHashes InfoHashes { get; }

    /// <summary>The metadata; null for a magnet link, since it could only come from peers.</summary>
    public Torrent? Torrent { get; }

    public TorrentSettings Settings { get; private set; }

    public TorrentState State { get; private set; } = TorrentState.Stopped;

    public bool HasMetadata => Torrent is not null;

    /// <summary>True only when every piece was hash-checked good on disk.</summary>
    public bool Complete => HasMetadata && _verifiedPieces.All(v => v);

    /// <summary>Percentage (0-100) of the pieces hash-checked good.</summary>
    public double Progress => !HasMetadata ? 0 : _verifiedPieces.Length == 0 ? 100 : 100.0 * _verifiedPieces.Count(v => v) / _verifiedPieces.Length;

    /// <summary>Progress of the selected files; all files are always selected.</summary>
    public double PartialProgress => Progress;

    public ConnectionMonitor Monitor { get; } = new();

    public PeerCounts Peers { get; } = new();

    public IReadOnlyList<TorrentManagerFile> Files { get; }

    /// <summary>From Stopped or Error: hash-checks the files on disk, then seeds if complete, else waits to download
    /// (without metadata: waits for it). From Paused: resumes.</summary>
    public async Task StartAsync()
    {
        if (State == TorrentState.Paused)
        {
            State = RunningState;
            return;
        }

        if (State is not (TorrentState.Stopped or TorrentState.Error))
        {
            return;
        }

        if (Torrent is null)
        {
            State = TorrentState.Metadata;
            return;
        }

        State = TorrentState.Hashing;
        try
        {
            _verifiedPieces = await Task.Run(() => Torrent.VerifyPieces(_saveDirectory));
            if (State == TorrentState.Hashing)
            {
                State = RunningState;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            State = TorrentState.Error;
        }
    }

    private TorrentState RunningState => !HasMetadata ? TorrentState.Metadata : Complete ? TorrentState.Seeding : TorrentState.Downloading;

    public Task PauseAsync()
    {
        if (State is TorrentState.Hashing or TorrentState.Metadata or TorrentState.Downloading or TorrentState.Seeding)
        {
            State = TorrentState.Paused;
        }

        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        if (State != TorrentState.Stopped)
        {
            State = TorrentState.Stopping;
            State = TorrentState.Stopped;
        }

        return Task.CompletedTask;
    }

    public Task UpdateSettingsAsync(TorrentSettings settings)
    {
        Settings = settings;
        return Task.CompletedTask;
    }

    public Task<FastResume> SaveFastResumeAsync() => Task.FromResult(new FastResume(InfoHashes, _verifiedPieces));

    /// <summary>Takes the saved hash-check state of this same torrent (a later start checks the files again).</summary>
    public Task LoadFastResumeAsync(FastResume data)
    {
        if (data.InfoHashes != InfoHashes || data.VerifiedPieces.Length != _verifiedPieces.Length)
        {
            return Task.FromException(new ArgumentException("The fast-resume data belongs to another torrent.", nameof(data)));
        }

        _verifiedPieces = data.VerifiedPieces.ToArray();
        return Task.CompletedTask;
    }
}
