// Stand-in for the MonoTorrent package (not served by any registry here): Torrent, read from a .torrent file's bencoding.
using System.Security.Cryptography;
using System.Text;

namespace MonoTorrent;

/// <summary>The metadata of a .torrent file: name, size, trackers, info-hash, files and piece hashes.</summary>
public sealed class Torrent
{
    private readonly byte[] _pieceHashes;

    private Torrent(string name, long size, IReadOnlyList<IReadOnlyList<string>> announceUrls, InfoHashes infoHashes,
        IReadOnlyList<(string Path, long Length)> files, int pieceLength, byte[] pieceHashes)
    {
        Name = name;
        Size = size;
        AnnounceUrls = announceUrls;
        InfoHashes = infoHashes;
        Files = files;
        PieceLength = pieceLength;
        _pieceHashes = pieceHashes;
    }

    public string Name { get; }

    /// <summary>Total size of all files in bytes.</summary>
    public long Size { get; }

    /// <summary>Announce tiers: "announce-list", else the single "announce" URL.</summary>
    public IReadOnlyList<IReadOnlyList<string>> AnnounceUrls { get; }

    public InfoHashes InfoHashes { get; }

    /// <summary>Files relative to the save directory (multi-file torrents sit in a folder named after the torrent).</summary>
    internal IReadOnlyList<(string Path, long Length)> Files { get; }

    internal int PieceLength { get; }

    internal int PieceCount => _pieceHashes.Length / 20;

    /// <summary>Reads a .torrent file; throws on anything that is not a valid one.</summary>
    public static Torrent Load(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        var reader = new BEncodeReader(data);
        if (reader.ReadValue() is not Dictionary<string, object> root || reader.InfoStart < 0)
        {
            throw new FormatException("Not a .torrent file: no info dictionary.");
        }

        var info = Get<Dictionary<string, object>>(root, "info");
        var infoHash = new InfoHash(SHA1.HashData(data.AsSpan(reader.InfoStart, reader.InfoEnd - reader.InfoStart)));
        string name = CheckedSegment(Text(Get<byte[]>(info, "name")));
        long pieceLength = Get<long>(info, "piece length");
        // Only the v1 layout is read here. A v2-only torrent has no 'pieces' and throws, and a
        // hybrid torrent gets only its v1 hash, whereas real MonoTorrent loads both versions.
        byte[] pieces = Get<byte[]>(info, "pieces");

        var files = new List<(string Path, long Length)>();
        if (info.TryGetValue("files", out var fileList))
        {
            foreach (var entry in (fileList as List<object>) ?? throw new FormatException("Invalid 'files'."))
            {
                var file = entry as Dictionary<string, object> ?? throw new FormatException("Invalid file entry.");
                var segments = Get<List<object>>(file, "path").Select(s => CheckedSegment(Text(s as byte[] ?? throw new FormatException("Invalid path."))));
                files.Add((Path.Combine([name, .. segments]), Get<long>(file, "length")));
            }
        }
        else
        {
            files.Add((name, Get<long>(info, "length")));
        }

        long size = files.Sum(f => f.Length);
        if (files.Count == 0 || files.Any(f => f.Length < 0) || pieceLength is <= 0 or > int.MaxValue ||
            pieces.Length % 20 != 0 || pieces.Length / 20 != (size + pieceLength - 1) / pieceLength)
        {
            throw new FormatException("Inconsistent file lengths, piece length or piece hashes.");
        }

        var tiers = new List<IReadOnlyList<string>>();
        if (root.TryGetValue("announce-list", out var announceList) && announceList is List<object> tierList)
        {
            foreach (var tier in tierList.OfType<List<object>>())
            {
                var urls = tier.OfType<byte[]>().Select(Text).ToList();
                if (urls.Count > 0)
                {
                    tiers.Add(urls);
                }
            }
        }

        if (tiers.Count == 0 && root.TryGetValue("announce", out var announce) && announce is byte[] announceBytes)
        {
            tiers.Add([Text(announceBytes)]);
        }

        return new Torrent(name, size, tiers, new InfoHashes(infoHash), files, (int)pieceLength, pieces);
    }

    /// <summary>Hash-checks every piece against the files found under <paramref name="saveDirectory"/>.</summary>
    internal bool[] VerifyPieces(string saveDirectory)
    {
        var verified = new bool[PieceCount];
        var buffer = new byte[PieceLength];
        var streams = new Dictionary<int, FileStream?>();
        try
        {
            for (int i = 0; i < verified.Length; i++)
            {
                long offset = (long)i * PieceLength;
                var piece = buffer.AsSpan(0, (int)Math.Min(PieceLength, Size - offset));
                verified[i] = ReadAt(saveDirectory, streams, offset, piece) &&
                              SHA1.HashData(piece).AsSpan().SequenceEqual(_pieceHashes.AsSpan(i * 20, 20));
            }
        }
        finally
        {
            foreach (var stream in streams.Values)
            {
                stream?.Dispose();
            }
        }

        return verified;
    }

    private bool ReadAt(string saveDirectory, Dictionary<int, FileStream?> streams, long offset, Span<byte> destination)
    {
        long fileStart = 0;
        for (int f = 0; f < Files.Count && destination.Length > 0; fileStart += Files[f].Length, f++)
        {
            long fileEnd = fileStart + Files[f].Length;
            if (offset >= fileEnd)
            {
                continue;
            }

            if (!streams.TryGetValue(f, out var stream))
            {
                string path = Path.Combine(saveDirectory, Files[f].Path);
                stream = File.Exists(path) && new FileInfo(path).Length == Files[f].Length ? File.OpenRead(path) : null;
                streams[f] = stream;
            }

            if (stream is null)
            {
                return false;
            }

            int count = (int)Math.Min(destination.Length, fileEnd - offset);
            stream.Position = offset - fileStart;
            stream.ReadExactly(destination[..count]);
            destination = destination[count..];
            offset += count;
        }

        return destination.Length == 0;
    }

    private static T Get<T>(Dictionary<string, object> dict, string key) =>
        dict.TryGetValue(key, out var value) && value is T typed ? typed : throw new FormatException($"Missing or invalid '{key}'.");

    private static string Text(byte[] bytes) => Encoding.UTF8.GetString(bytes);

    private static string CheckedSegment(string segment) =>
        segment.Length == 0 || segment is "." or ".." || segment.IndexOfAny(['/', '\\']) >= 0
            ? throw new FormatException($"Unsafe path segment '{segment}'.")
            : segment;
}
