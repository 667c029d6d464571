// Stand-in for the MonoTorrent package (not served by any registry here): MagnetLink, read from a magnet URI.
using System.Diagnostics.CodeAnalysis;

namespace MonoTorrent;

/// <summary>A magnet URI: its BitTorrent info-hash (xt=urn:btih:, hex or base32), display name (dn) and trackers (tr).</summary>
public sealed class MagnetLink
{
    private MagnetLink(InfoHashes infoHashes, string? name, IList<string> announceUrls)
    {
        InfoHashes = infoHashes;
        Name = name;
        AnnounceUrls = announceUrls;
    }

    public InfoHashes InfoHashes { get; }

    public string? Name { get; }

    public IList<string> AnnounceUrls { get; }

    public static bool TryParse(string uri, [NotNullWhen(true)] out MagnetLink? magnetLink)
    {
        magnetLink = null;
        if (uri is null || !uri.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        InfoHash? hash = null;
        string? name = null;
        var trackers = new List<string>();
        foreach (var pair in uri["magnet:?".Length..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            if (eq <= 0)
            {
                continue;
            }

            string key = pair[..eq].ToLowerInvariant();
            string value = Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
            // Only v1 urn:btih: hashes are read, whereas real MonoTorrent also takes v2 urn:btmh:
            // hashes, so a v2-only link fails here. Parameters other than xt, dn and tr are
            // dropped.
            if (key == "xt" && hash is null && value.StartsWith("urn:btih:", StringComparison.OrdinalIgnoreCase))
            {
                byte[]? bytes = DecodeHash(value["urn:btih:".Length..]);
                if (bytes is null)
                {
                    return false;
                }

                hash = new InfoHash(bytes);
            }
            else if (key == "dn")
            {
                name = value;
            }
            else if (key == "tr" && value.Length > 0)
            {
                trackers.Add(value);
            }
        }

        if (hash is null)
        {
            return false;
        }

        magnetLink = new MagnetLink(new InfoHashes(hash), name, trackers);
        return true;
    }

    private static byte[]? DecodeHash(string text)
    {
        if (text.Length == 40)
        {
            return text.All(Uri.IsHexDigit) ? Convert.FromHexString(text) : null;
        }

        if (text.Length != 32)
        {
            return null;
        }

        // Base32 (RFC 4648 alphabet): 32 characters of 5 bits make 20 bytes.
        var bytes = new byte[20];
        int buffer = 0, bits = 0, index = 0;
        foreach (char c in text.ToUpperInvariant())
        {
            int value = c is >= 'A' and <= 'Z' ? c - 'A' : c is >= '2' and <= '7' ? c - '2' + 26 : -1;
            if (value < 0)
            {
                return null;
            }

            buffer = ((buffer << 5) | value) & 0xFFF;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes[index++] = (byte)(buffer >> bits);
            }
        }

        return bytes;
    }
}
