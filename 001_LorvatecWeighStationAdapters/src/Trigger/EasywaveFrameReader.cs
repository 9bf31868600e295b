using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.Adapters.Trigger;

/// <summary>
/// Decodes the RCD22 receiver's telegrams: <c>A5</c>, the count of the bytes that follow, then
/// those bytes, the last two <c>0A 0D</c>.
/// </summary>
/// <remarks>
/// A transmitter telegram is <c>A5 08 30 RR S2 S1 S0 BB 0A 0D</c>: serial S2S1S0, button
/// <c>BB &amp; 0x03</c>. The alive telegram is <c>A5 04 1B 00 0A 0D</c>. Any other well-framed
/// telegram is <see cref="EasywaveTelegramKind.Unknown"/>. Bytes before an <c>A5</c>, and an
/// <c>A5</c> that starts no well-framed telegram, are skipped; a telegram cut off by the end of a
/// read is kept for the next <see cref="Feed"/>.
/// </remarks>
public sealed class EasywaveFrameReader
{
    private const byte Start = 0xA5;
    private const byte TransmitterCode = 0x30;
    private const byte AliveCode = 0x1B;

    private readonly List<byte> _pending = new();

    public IReadOnlyList<EasywaveTelegram> Feed(ReadOnlySpan<byte> bytes)
    {
        _pending.AddRange(bytes);
        var telegrams = new List<EasywaveTelegram>();
        int index = 0;
        while (index < _pending.Count)
        {
            if (_pending[index] != Start)
            {
                index++;
                continue;
            }

            // A5 and the count have to be there before the length is known.
            if (index + 1 >= _pending.Count)
            {
                break;
            }

            int length = 2 + _pending[index + 1];
            if (index + length > _pending.Count)
            {
                break;
            }

            byte[] telegram = _pending.GetRange(index, length).ToArray();
            if (length < 4 || telegram[^2] != 0x0A || telegram[^1] != 0x0D)
            {
                index++;
                continue;
            }

            telegrams.Add(Decode(telegram));
            index += length;
        }

        _pending.RemoveRange(0, index);
        return telegrams;
    }

    private static EasywaveTelegram Decode(byte[] telegram)
    {
        string hex = Convert.ToHexString(telegram);
        if (telegram.Length == 10 && telegram[2] == TransmitterCode)
        {
            byte button = telegram[7];
            var trigger = new RemoteTrigger(Convert.ToHexString(telegram, 4, 3), button & 0x03);
            return new EasywaveTelegram(EasywaveTelegramKind.Transmitter, trigger, hex, button);
        }

        return telegram.Length == 6 && telegram[2] == AliveCode
            ? new EasywaveTelegram(EasywaveTelegramKind.Alive, null, hex, 0)
            : new EasywaveTelegram(EasywaveTelegramKind.Unknown, null, hex, 0);
    }
}
