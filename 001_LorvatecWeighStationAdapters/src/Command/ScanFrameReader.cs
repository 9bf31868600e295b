using System.Text;

namespace Lorvatec.WeighStation.Adapters.Command;

/// <summary>
/// Cuts the scanner's byte stream into scans: each ends with CR or LF, is read as Latin-1, and an
/// empty line between a CR and its LF is no scan.
/// </summary>
/// <remarks>
/// SSI answers share the line with the scans. A checksum-valid SSI frame in the stream is skipped
/// before line ends are looked for, since its bytes may hold a CR or LF of their own. What follows
/// the last line end is kept for the next <see cref="Feed"/>.
/// </remarks>
public sealed class ScanFrameReader
{
    private readonly List<byte> _pending = new();

    /// <summary>True while bytes of a scan wait for their terminator.</summary>
    public bool HasPartialScan => _pending.Count > 0;

    public IReadOnlyList<string> Feed(ReadOnlySpan<byte> bytes)
    {
        _pending.AddRange(bytes);
        var scans = new List<string>();
        var line = new List<byte>();
        byte[] stream = _pending.ToArray();
        int index = 0;
        while (index < stream.Length)
        {
            if (SsiFrame.TryRead(stream.AsSpan(index), out _, out int frameLength))
            {
                index += frameLength;
                continue;
            }

            byte current = stream[index++];
            if (current is (byte)'\r' or (byte)'\n')
            {
                if (line.Count > 0)
                {
                    scans.Add(Encoding.Latin1.GetString(line.ToArray()));
                    line.Clear();
                }

                continue;
            }

            line.Add(current);
        }

        _pending.Clear();
        _pending.AddRange(line);
        return scans;
    }

    /// <summary>
    /// Hands out the scan whose terminator never came, or null when nothing is waiting.
    /// </summary>
    public string? FlushIncomplete()
    {
        if (_pending.Count == 0)
        {
            return null;
        }

        string scan = Encoding.Latin1.GetString(_pending.ToArray());
        _pending.Clear();
        return scan;
    }
}
