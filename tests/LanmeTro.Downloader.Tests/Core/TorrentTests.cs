/*
 * Covers torrent support end to end: recognising magnet links and .torrent paths, parsing torrent
 * files and magnets, and applying the tracker policy. It also builds magnet links and drives
 * TorrentDownloadEngine through its item states against a database created per test. Torrent files
 * are built by a small bencoder so their info-hash is known in advance. Progress reports go
 * through a channel so a test can wait for a given state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.Data;

namespace LanmeTro.Downloader.Tests.Core;

public sealed class TorrentTests : IDisposable
{
    /// <summary>
    /// This holds forty hex digits, the length of a SHA-1 info-hash, for use wherever a magnet link
    /// needs a hash.
    /// </summary>
    private const string Hex = "c12fe1c06bba254a9dc9f519b335aa7c1367a88a";
    private readonly string _dir = Directory.CreateTempSubdirectory("lt-torrent-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A quoted Windows path with spaces around it still counts as a torrent source, while an https
    /// URL ending in .torrent does not. Only magnet links count as magnets.
    /// </summary>
    [Theory]
    [InlineData("magnet:?xt=urn:btih:" + Hex, true, true)]
    [InlineData(" \"D:\\Downloads\\ubuntu.torrent\" ", true, false)]
    [InlineData("https://example.com/ubuntu.torrent", false, false)]
    [InlineData("", false, false)]
    public void Recognizes_magnet_links_and_torrent_files_but_not_plain_urls(string source, bool torrent, bool magnet)
    {
        Assert.Equal(torrent, TorrentParser.IsTorrentSource(source));
        Assert.Equal(magnet, TorrentParser.IsMagnetLink(source));
    }

    [Fact]
    public void Parses_torrent_files_to_name_size_trackers_and_info_hash()
    {
        // Two files of 20000 and 30000 bytes make a multi-file torrent named album that totals
        // 50000 bytes.
        var (multi, multiHash) = WriteTorrent("album", [new byte[20000], new byte[30000]]);
        Assert.True(TorrentParser.IsTorrentFile(multi));
        Assert.True(TorrentParser.TryParseTorrentSource(multi, out var parsed, out var reason));
        Assert.Null(reason);
        Assert.Equal((false, multiHash, "album", 50000L), (parsed.IsMagnet, parsed.InfoHash, parsed.DisplayName, parsed.TotalBytes));

        var (single, singleHash) = WriteTorrent("movie.mkv", [new byte[100]], ("announce", "http://c.example.org/announce"));
        // The single-file torrent is passed as a file: URI, which must be accepted like a plain
        // path.
        Assert.True(TorrentParser.TryParseTorrentSource(new Uri(single).AbsoluteUri, out parsed, out _));
        Assert.Equal((singleHash, "movie.mkv", 100L), (parsed.InfoHash, parsed.DisplayName, parsed.TotalBytes));
        Assert.Equal("http://c.example.org/announce", Assert.Single(parsed.Trackers).AbsoluteUri);

        var broken = Path.Combine(_dir, "broken.torrent");
        // This is a dictionary whose info entry is an integer and which is never closed. Parsing
        // fails but reason stays null, since reason is kept for tracker-policy refusals.
        File.WriteAllText(broken, "d4:infoi1e");
        Assert.False(TorrentParser.TryParseTorrentSource(broken, out _, out reason));
        Assert.Null(reason);
        // A missing file is reported as not a torrent file rather than throwing.
        Assert.False(TorrentParser.IsTorrentFile(Path.Combine(_dir, "missing.torrent")));
    }

    [Fact]
    public void Parses_magnet_links()
    {
        // The dn and tr values are percent-encoded. The decoded name "My Show?" is expected as "My
        // Show_", so characters unfit for a file name are replaced.
        var magnet = "magnet:?xt=urn:btih:" + Hex + "&dn=My%20Show%3F&tr=udp%3A%2F%2Fa.example.org%3A80&tr=https%3A%2F%2Fb.example.org%2Fannounce";
        Assert.True(TorrentParser.TryParseTorrentSource(magnet, out var parsed, out _));
        // Without an xl parameter the size is unknown, so TotalBytes is null.
        Assert.Equal((true, Hex, "My Show_", (long?)null), (parsed.IsMagnet, parsed.InfoHash, parsed.DisplayName, parsed.TotalBytes));
        // Trackers come back as Uri values in link order, and the udp one gains a trailing slash
        // from Uri normalisation.
        Assert.Equal(["udp://a.example.org:80/", "https://b.example.org/announce"], parsed.Trackers.Select(t => t.AbsoluteUri));
    }

    [Theory]
    [InlineData("http://tracker.example.org/announce", true)]
    [InlineData("https://www.netflix.com/announce", false)]
    [InlineData("udp://www.netflix.com:6969/announce", true)] // only HTTP(S) trackers go through the policy
    public void Refuses_sources_whose_trackers_the_policy_refuses(string tracker, bool allowed)
    {
        // The tracker is escaped into the magnet link and also written as the announce of a
        // torrent file, so both routes apply the same policy.
        var magnet = "magnet:?xt=urn:btih:" + Hex + "&tr=" + Uri.EscapeDataString(tracker);
        Assert.Equal(allowed, TorrentParser.TryParseTorrentSource(magnet, out _, out var reason));
        Assert.Equal(allowed, reason is null);

        var (file, _) = WriteTorrent("f.bin", [new byte[10]], ("announce", tracker));
        Assert.Equal(allowed, TorrentParser.TryBuildMagnetUriFromTorrentFile(file, out _, out _, out var error));
        // The error from building a magnet is the refusal reason's message, so both routes report
        // the same text.
        Assert.Equal(allowed ? null : reason!.GetMessage(null), error);
    }

    [Fact]
    public void Builds_magnet_links_from_a_torrent_file_and_from_a_stored_item()
    {
        var (file, hash) = WriteTorrent("my file.iso", [new byte[1000]], ("announce", "https://t.example.org/announce"));
        Assert.True(TorrentParser.TryBuildMagnetUriFromTorrentFile(file, out var magnet, out _, out _));
        // Parameters are expected in the order xt, dn, xl, tr, with spaces and URL characters
        // percent-encoded. Parsing the result back must give the same hash.
        Assert.Equal($"magnet:?xt=urn:btih:{hash}&dn=my%20file.iso&xl=1000&tr=https%3A%2F%2Ft.example.org%2Fannounce", magnet);
        Assert.True(TorrentParser.TryParseTorrentSource(magnet, out var back, out _));
        Assert.Equal(hash, back.InfoHash);

        var tempFolder = Directory.CreateDirectory(Path.Combine(_dir, "item")).FullName;
        // The item stores the hash in upper case, while the built magnet below uses the lower-case
        // form.
        var item = new DownloadItemEntity { Url = "https://example.com/get?id=1", SavePath = "x", TempFolder = tempFolder, TorrentInfoHash = Hex.ToUpperInvariant(), TotalBytes = 5 };
        string? ForItem() => TorrentParser.TryBuildMagnetUriForItem(item.Url, item.TorrentInfoHash, "name", item.TotalBytes, item.TempFolder);
        // Without a source.torrent in the temp folder, the magnet is built only from the hash, the
        // given name and the size.
        Assert.Equal($"magnet:?xt=urn:btih:{Hex}&dn=name&xl=5", ForItem());
        File.Copy(file, Path.Combine(tempFolder, "source.torrent"));
        // Once source.torrent exists in the temp folder it takes precedence, and the result
        // matches the magnet built from the file, including its name and tracker.
        Assert.Equal(magnet, ForItem());
        item.Url = "magnet:?xt=urn:btih:" + Hex;
        // An item whose URL is already a magnet link gets that URL back unchanged.
        Assert.Equal(item.Url, ForItem());
    }

    [Fact]
    public async Task Engine_takes_an_item_through_start_pause_stop_and_remove()
    {
        var (repo, engine) = await CreateEngineAsync();
        // The content is random, so the all-zero file written below fails every piece check.
        var (torrent, hash) = WriteTorrent("movie.mkv", [RandomNumberGenerator.GetBytes(40000)], ("announce", "http://t.example.org/announce"));
        var item = await AddItemAsync(repo, torrent, "movie.mkv");
        File.WriteAllBytes(item.SavePath, new byte[40000]); // right size, wrong data: nothing to count as received

        var reports = new Reports();
        using var cts = new CancellationTokenSource();
        // The run is started without awaiting, so the test can watch reports and change state
        // while it runs.
        var run = engine.DownloadTorrentAsync(item, reports, cts.Token);
        var first = await reports.NextAsync("Downloading");
        // The first Downloading report shows 0 received bytes because no piece of the zero-filled
        // file passes its hash.
        Assert.Equal((0L, 40000L, hash), (first.Received, first.Total, first.InfoHash));
        var stored = (await repo.FindByIdAsync(item.Id))!;
        // While downloading, the stored row still says Preparing. The item is marked as a torrent
        // with its info-hash, and the torrent file is copied to the temp folder.
        Assert.Equal(("Preparing", true, hash), (stored.Status, stored.IsTorrent, stored.TorrentInfoHash));
        Assert.True(File.Exists(Path.Combine(item.TempFolder, "source.torrent")));

        await engine.PauseTorrentAsync(item.Id);
        await reports.NextAsync("Paused");
        Assert.Equal("Paused", (await repo.FindByIdAsync(item.Id))!.Status);
        // Pausing alone does not end the run; cancelling the token does, and resume data is
        // expected in the temp folder afterwards.
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.True(File.Exists(Path.Combine(item.TempFolder, "fastresume.bin")));

        // Stopping a paused item records Cancelled, and removing it with deleteData deletes the
        // saved file.
        await engine.StopTorrentAsync(item.Id);
        Assert.Equal("Cancelled", (await repo.FindByIdAsync(item.Id))!.Status);
        await engine.RemoveTorrentAsync(item.Id, deleteData: true);
        Assert.False(File.Exists(item.SavePath));
        engine.Dispose();
    }

    [Fact]
    public async Task Engine_completes_an_item_whose_data_is_all_on_disk()
    {
        var (repo, engine) = await CreateEngineAsync();
        byte[][] parts = [RandomNumberGenerator.GetBytes(20000), RandomNumberGenerator.GetBytes(15000)];
        var (torrent, _) = WriteTorrent("album", parts);
        var item = await AddItemAsync(repo, torrent, "album");
        for (var i = 0; i < parts.Length; i++)
        {
            // Files go where the torrent's layout puts them, under SavePath/sub/partN.bin, so
            // SavePath acts as the torrent's root folder.
            Directory.CreateDirectory(Path.Combine(item.SavePath, "sub"));
            File.WriteAllBytes(Path.Combine(item.SavePath, "sub", $"part{i}.bin"), parts[i]);
        }

        var reports = new Reports();
        // The torrent has no tracker, so completion can only come from verifying the data already
        // on disk. The timeout keeps a hang from stalling the test run.
        await engine.DownloadTorrentAsync(item, reports).WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(35000, (await reports.NextAsync("Completed")).Received);
        var stored = (await repo.FindByIdAsync(item.Id))!;
        Assert.Equal(("Completed", 35000L, 35000L), (stored.Status, stored.DownloadedBytes, stored.TotalBytes));
        Assert.True(File.Exists(Path.Combine(item.TempFolder, "fastresume.bin")));
        engine.Dispose();
    }

    [Fact]
    public async Task Engine_fails_an_item_whose_torrent_stops_with_an_error()
    {
        var (repo, engine) = await CreateEngineAsync();
        var (torrent, _) = WriteTorrent("movie.mkv", [new byte[40000]]);
        var item = await AddItemAsync(repo, torrent, "movie.mkv");
        File.WriteAllBytes(item.SavePath, new byte[40000]);

        // FileShare.None stops the engine from reading the file during its hash check, and the
        // resulting IOException is expected to propagate out of DownloadTorrentAsync.
        using (new FileStream(item.SavePath, FileMode.Open, FileAccess.Read, FileShare.None)) // the hash check cannot read the file
            await Assert.ThrowsAsync<IOException>(() => engine.DownloadTorrentAsync(item).WaitAsync(TimeSpan.FromSeconds(10)));

        // The failure is also recorded on the stored item.
        Assert.NotNull((await repo.FindByIdAsync(item.Id))!.ErrorMessage);
        engine.Dispose();
    }

    private async Task<(DownloadRepository, TorrentDownloadEngine)> CreateEngineAsync()
    {
        var db = Path.Combine(_dir, "downloads.db");
        // Creates a fresh database file in the test folder before the repository uses it.
        await DownloaderDbContextFactory.InitializeAsync(db);
        var repo = new DownloadRepository(DownloaderDbContextFactory.CreateOptions(db));
        // The engine's temporary directory sits inside the test folder, so Dispose removes all its
        // files with it.
        return (repo, new TorrentDownloadEngine(repo, new DownloaderSettings { TemporaryDirectory = Path.Combine(_dir, "temp") }));
    }

    /// <summary>
    /// SavePath goes into a shared save folder and TempFolder into the engine's temporary
    /// directory, both named after the torrent.
    /// </summary>
    private Task<DownloadItemEntity> AddItemAsync(DownloadRepository repo, string torrent, string name) =>
        repo.AddAsync(new DownloadItemEntity
        {
            Url = torrent,
            SavePath = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "save")).FullName, name),
            TempFolder = Path.Combine(_dir, "temp", name)
        });

    /// <summary>Writes a .torrent (16 KB pieces; several files go to name/sub/partN.bin) and returns its path and hex info-hash.</summary>
    private (string Path, string InfoHash) WriteTorrent(string name, byte[][] files, params (string Key, object Value)[] rootEntries)
    {
        // All file bytes are joined before chunking, so pieces span file boundaries. For example,
        // 20000 + 15000 bytes give pieces of 16384, 16384 and 2232 bytes and a 60-byte pieces
        // string of SHA-1 digests.
        var pieces = files.SelectMany(f => f).Chunk(16384).SelectMany(SHA1.HashData).ToArray();
        // Ordinal order matches bencoding's rule that dictionary keys are sorted as raw strings.
        // This keeps the encoded info, and so the hash, the same on every run.
        var info = new SortedDictionary<string, object>(StringComparer.Ordinal) { ["name"] = name, ["piece length"] = 16384L, ["pieces"] = pieces };
        // A single-file torrent carries its length directly, while a multi-file one carries a
        // files list of length and path entries.
        if (files.Length == 1)
        {
            info["length"] = (long)files[0].Length;
        }
        else
        {
            info["files"] = files.Select((f, i) => (object)new SortedDictionary<string, object>(StringComparer.Ordinal)
                { ["length"] = (long)f.Length, ["path"] = new object[] { "sub", $"part{i}.bin" } }).ToArray();
        }

        var root = new SortedDictionary<string, object>(StringComparer.Ordinal) { ["info"] = info };
        foreach (var (key, value) in rootEntries)
        {
            root[key] = value;
        }

        var path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".torrent");
        File.WriteAllBytes(path, Bencode(root));
        // The info-hash is the SHA-1 of the encoded info dictionary, written as lower-case hex
        // like the parser's InfoHash.
        return (path, Convert.ToHexStringLower(SHA1.HashData(Bencode(info))));
    }

    private static byte[] Bencode(object value)
    {
        var output = new MemoryStream();
        void Write(object v)
        {
            switch (v)
            {
                // Strings are written through their UTF-8 bytes, so the length prefix counts
                // bytes, not characters.
                case string s: Write(Encoding.UTF8.GetBytes(s)); break;
                case byte[] b: output.Write(Encoding.ASCII.GetBytes($"{b.Length}:")); output.Write(b); break;
                // Only long matches here. Any other type, an int included, matches no case and
                // writes nothing, which is why lengths are cast to long above.
                case long n: output.Write(Encoding.ASCII.GetBytes($"i{n}e")); break;
                case object[] list: output.WriteByte((byte)'l'); Array.ForEach(list, Write); output.WriteByte((byte)'e'); break;
                case SortedDictionary<string, object> dict:
                    output.WriteByte((byte)'d');
                    foreach (var (k, x) in dict) { Write(k); Write(x); }
                    output.WriteByte((byte)'e');
                    break;
            }
        }

        Write(value);
        return output.ToArray();
    }

    /// <summary>
    /// Collects engine progress reports in an unbounded channel, so writes never block the engine,
    /// and lets a test wait for the next report in a given state.
    /// </summary>
    private sealed class Reports : IProgress<TorrentProgressReport>
    {
        private readonly Channel<TorrentProgressReport> _channel = Channel.CreateUnbounded<TorrentProgressReport>();

        public void Report(TorrentProgressReport value) => _channel.Writer.TryWrite(value);

        public async Task<TorrentProgressReport> NextAsync(string state)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            while (true)
            {
                // Reports in other states are read and discarded, and after 30 seconds without a
                // match the read throws OperationCanceledException.
                var report = await _channel.Reader.ReadAsync(timeout.Token);
                if (report.State == state)
                {
                    return report;
                }
            }
        }
    }
}
