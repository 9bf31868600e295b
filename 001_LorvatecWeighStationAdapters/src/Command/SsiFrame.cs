using System.Buffers.Binary;

namespace Lorvatec.WeighStation.Adapters.Command;

/// <summary>
/// SSI-Rahmen (Symbol Scanner Interface).
///
/// Aufbau: Länge, Opcode, Absender, Status, Daten, Prüfsumme.
/// Die Länge zählt Kopf und Daten ohne Prüfsumme. Die Prüfsumme (2 Byte, Big Endian)
/// ist das Zweierkomplement der Bytesumme über Kopf und Daten.
/// </summary>
public static class SsiFrame
{
    public const byte FromHost = 0x04;
    public const byte FromDecoder = 0x00;

    private const int HeaderLength = 4;   // Länge, Opcode, Absender, Status
    private const int ChecksumLength = 2;

    public static byte[] Build(byte opcode, ReadOnlySpan<byte> data = default)
    {
        var frame = new byte[HeaderLength + data.Length + ChecksumLength];
        // The length byte counts header and data but not the checksum, so data beyond 251 bytes
        // overflows the byte and the frame cannot be read back.
        frame[0] = (byte)(HeaderLength + data.Length);
        frame[1] = opcode;
        frame[2] = FromHost;
        frame[3] = 0;
        data.CopyTo(frame.AsSpan(HeaderLength));

        int sum = 0;
        for (int i = 0; i < frame.Length - ChecksumLength; i++)
            sum += frame[i];
        // Two's complement of the low 16 bits. For example, a byte sum of 0x0123 gives 0xFEDD, and
        // 0x0123 + 0xFEDD wraps to 0x10000, which is zero in 16 bits.
        int checksum = (0x10000 - (sum & 0xFFFF)) & 0xFFFF;
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(frame.Length - ChecksumLength), (ushort)checksum);

        return frame;
    }

    /// <summary>
    /// Sucht den ersten vollständigen, prüfsummenrichtigen Rahmen an beliebiger Position
    /// im Puffer. Dazu wird an jeder Position ein Rahmen gelesen.
    /// </summary>
    public static bool TryFind(ReadOnlySpan<byte> bytes, out SsiMessage message, out int consumed)
    {
        // The loop stops once fewer than six bytes remain after start, because no frame is
        // shorter. On a match, consumed also covers the skipped garbage in front of it.
        for (int start = 0; start + HeaderLength + ChecksumLength <= bytes.Length; start++)
        {
            // The consumed value from a failed read is ignored here, so the search always moves on
            // one byte at a time.
            if (TryRead(bytes[start..], out message, out int length))
            {
                consumed = start + length;
                return true;
            }
        }
        message = default;
        consumed = 0;
        return false;
    }

    /// <summary>Liest einen Rahmen am Beginn des Puffers.</summary>
    /// <param name="bytes">Puffer, an dessen Anfang der Rahmen stehen muss; weitere Daten dürfen folgen.</param>
    /// <param name="message">Der Rahmen, bei Erfolg.</param>
    /// <param name="consumed">Verbrauchte Byte; <c>0</c>, wenn der Puffer zu kurz ist, <c>1</c> bei ungültigem Rahmen.</param>
    /// <returns><c>false</c>, wenn keine vollständige, prüfsummenrichtige Meldung vorliegt.</returns>
    public static bool TryRead(ReadOnlySpan<byte> bytes, out SsiMessage message, out int consumed)
    {
        message = default;
        consumed = 0;

        // The shortest frame is six bytes: a four-byte header with no data plus the checksum.
        if (bytes.Length < 6)
            return false;

        int dataLength = bytes[0];
        // A length below four cannot even cover the header.
        if (dataLength < HeaderLength)
        {
            consumed = 1; // Länge falsch – überspringen und weiter suchen
            return false;
        }

        int total = dataLength + ChecksumLength;
        // The frame is incomplete, so consumed stays 0 and the caller should wait for more bytes
        // instead of skipping.
        if (bytes.Length < total)
            return false;

        int sum = 0;
        for (int i = 0; i < dataLength; i++)
            sum += bytes[i];
        int expected = (0x10000 - (sum & 0xFFFF)) & 0xFFFF;
        // The checksum sits right after the counted bytes, high byte first.
        int actual = (bytes[dataLength] << 8) | bytes[dataLength + 1];
        if (expected != actual)
        {
            consumed = 1;
            return false;
        }

        message = new SsiMessage(
            Opcode: bytes[1],
            Source: bytes[2],
            Status: bytes[3],
            Data: bytes.Slice(HeaderLength, dataLength - HeaderLength).ToArray());
        consumed = total;
        return true;
    }
}

/// <summary>Farben der LEDs, die der Scanner und angebundene Lesegeräte tragen.</summary>
public static class ScannerLed
{
    public const byte Green = 0x01;
    public const byte Red = 0x02;
}

public static class SsiOpcode
{
    public const byte RequestRevision = 0xA3;
    public const byte ReplyRevision = 0xA4;
    public const byte Beep = 0xE6;
    public const byte ScanEnable = 0xE9;

    /// <summary>
    /// LED einschalten.
    /// </summary>
    public const byte LedOn = 0xE7;
    public const byte LedOff = 0xE8;

    public const byte Ack = 0xD0;
    public const byte Nak = 0xD1;
}
