// Stand-in for the MonoTorrent package (not served by any registry here): InfoHash and InfoHashes, compared by value.
namespace MonoTorrent;

/// <summary>A torrent's info-hash (SHA-1 of its bencoded info dictionary), compared by value.</summary>
public sealed class InfoHash : IEquatable<InfoHash>
{
    private readonly byte[] _hash;

    internal InfoHash(byte[] hash) => _hash = hash.ToArray();

    /// <summary>Lower-case hex, as magnet links write it.</summary>
    public string ToHex() => Convert.ToHexStringLower(_hash);

    public bool Equals(InfoHash? other) => other is not null && _hash.AsSpan().SequenceEqual(other._hash);

    public override bool Equals(object? obj) => Equals(obj as InfoHash);

    public override int GetHashCode() => BitConverter.ToInt32(_hash, 0);

    public override string ToString() => ToHex();

    public static bool operator ==(InfoHash? left, InfoHash? right) => left is null ? right is null : left.Equals(right);

    public static bool operator !=(InfoHash? left, InfoHash? right) => !(left == right);
}

/// <summary>The info-hashes of a torrent; only v1 (SHA-1) torrents are read here.</summary>
public sealed record InfoHashes(InfoHash V1)
{
    public InfoHash V1OrV2 => V1;
}
