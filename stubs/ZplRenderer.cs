// Stand-in for a ZPL renderer: no served package turns ZPL into a picture, so this one draws
// nothing of the label. It makes a blank white PNG of the label's ^PW x ^LL dots, which is what the
// preview's size and layout rest on. The App project compiles this file in.
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Lorvatec.WeighStation.Stubs;

/// <summary>Stand-in for a ZPL renderer: a blank label of the right size.</summary>
public static class ZplRenderer
{
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256)
        .Select(n => Enumerable.Range(0, 8).Aggregate((uint)n, (c, _) => (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1))
        .ToArray();

    /// <summary>A white 8-bit greyscale PNG, ^PW dots wide and ^LL dots long (4 x 6 in at 203 dpi without them).</summary>
    public static byte[] RenderPng(string zpl)
    {
        int width = Dots(zpl, "PW", 812);
        int height = Dots(zpl, "LL", 1218);

        // Each row is a filter byte (0, none) and one white byte a dot.
        var rows = new byte[(width + 1) * height];
        Array.Fill(rows, (byte)0xFF);
        for (int row = 0; row < height; row++)
        {
            rows[row * (width + 1)] = 0;
        }

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;

        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(rows);
        }

        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", compressed.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static int Dots(string zpl, string command, int fallback)
    {
        var match = Regex.Match(zpl, $@"\^{command}\s*(\d+)");
        return match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : fallback;
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        byte[] typed = [.. Encoding.ASCII.GetBytes(type), .. data];
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(typed);
        uint crc = typed.Aggregate(0xFFFFFFFFu, (c, b) => CrcTable[(c ^ b) & 0xFF] ^ (c >> 8)) ^ 0xFFFFFFFFu;
        BinaryPrimitives.WriteUInt32BigEndian(number, crc);
        png.Write(number);
    }
}
