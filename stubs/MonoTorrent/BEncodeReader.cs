// Stand-in for the MonoTorrent package (not served by any registry here): the bencoding reader behind Torrent.Load.
using System.Globalization;
using System.Text;

namespace MonoTorrent;

/// <summary>Reads bencoded data into long, byte[], List&lt;object&gt; and Dictionary&lt;string, object&gt; values.</summary>
internal sealed class BEncodeReader
{
    private readonly byte[] _data;
    private int _pos;

    public BEncodeReader(byte[] data) => _data = data;

    /// <summary>Start and end offsets of the top-level dictionary's "info" value (-1 when absent).</summary>
    public int InfoStart { get; private set; } = -1;
    public int InfoEnd { get; private set; } = -1;

    public object ReadValue() => Read(0);

    private object Read(int depth)
    {
        switch (Peek())
        {
            case (byte)'i':
                _pos++;
                return ReadNumber((byte)'e');
            case (byte)'l':
                _pos++;
                var list = new List<object>();
                while (Peek() != (byte)'e')
                {
                    list.Add(Read(depth + 1));
                }

                _pos++;
                return list;
            case (byte)'d':
                _pos++;
                var dict = new Dictionary<string, object>(StringComparer.Ordinal);
                while (Peek() != (byte)'e')
                {
                    string key = Encoding.UTF8.GetString(ReadBytes());
                    int start = _pos;
                    dict[key] = Read(depth + 1);
                    if (depth == 0 && key == "info")
                    {
                        (InfoStart, InfoEnd) = (start, _pos);
                    }
                }

                _pos++;
                return dict;
            default:
                return ReadBytes();
        }
    }

    private byte Peek() => _pos < _data.Length ? _data[_pos] : throw new FormatException("Unexpected end of bencoded data.");

    private byte[] ReadBytes()
    {
        long length = ReadNumber((byte)':');
        if (length < 0 || length > _data.Length - _pos)
        {
            throw new FormatException("Invalid bencoded string length.");
        }

        byte[] value = _data.AsSpan(_pos, (int)length).ToArray();
        _pos += (int)length;
        return value;
    }

    private long ReadNumber(byte terminator)
    {
        int end = Array.IndexOf(_data, terminator, _pos);
        if (end < 0 || !long.TryParse(_data.AsSpan(_pos, end - _pos), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long value))
        {
            throw new FormatException("Invalid bencoded number.");
        }

        _pos = end + 1;
        return value;
    }
}
