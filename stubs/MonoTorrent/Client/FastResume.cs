// Stand-in for the MonoTorrent package (not served by any registry here): FastResume, the saved hash-check state of a torrent.
using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace MonoTorrent.Client;

/// <summary>Which pieces of a torrent were found verified on disk, saved so a later session can show them.</summary>
public sealed class FastResume
{
    private const string Header = "LTFASTRESUME1";

    internal FastResume(InfoHashes infoHashes, bool[] verifiedPieces)
    {
        InfoHashes = infoHashes;
        VerifiedPieces = verifiedPieces.ToArray();
    }

    internal InfoHashes InfoHashes { get; }

    internal bool[] VerifiedPieces { get; }

    /// <summary>
    /// Writes this stub's own binary layout, not the bencoded data the real MonoTorrent writes, so
    /// only this stub's TryLoad reads it back.
    /// </summary>
    public void Encode(Stream stream)
    {
        using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        var bits = new byte[(VerifiedPieces.Length + 7) / 8];
        new BitArray(VerifiedPieces).CopyTo(bits, 0);
        writer.Write(Header);
        writer.Write(InfoHashes.V1OrV2.ToHex());
        writer.Write(VerifiedPieces.Length);
        writer.Write(bits);
    }

    public static bool TryLoad(string fastResumePath, [NotNullWhen(true)] out FastResume? fastResume)
    {
        fastResume = null;
        try
        {
            using var reader = new BinaryReader(File.OpenRead(fastResumePath));
            if (reader.ReadString() != Header)
            {
                return false;
            }

            var hash = new InfoHash(Convert.FromHexString(reader.ReadString()));
            int count = reader.ReadInt32();
            if (count < 0 || (count + 7L) / 8 != reader.BaseStream.Length - reader.BaseStream.Position)
            {
                return false;
            }

            var bits = new BitArray(reader.ReadBytes((count + 7) / 8));

            fastResume = new FastResume(new InfoHashes(hash), Enumerable.Range(0, count).Select(i => bits[i]).ToArray());
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or ArgumentException)
        {
            return false;
        }
    }
}
