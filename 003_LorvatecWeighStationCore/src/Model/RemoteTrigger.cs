using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Lorvatec.WeighStation.Core.Model;

/// <summary>
/// Origin information for a weighing that an external system has triggered.
/// The trigger device's identity is infrastructure steering, not part of the domain:
/// the business wants to know whether a weighing came from this scale or a trigger,
/// not which transmitter typecode produced the weight. Accordingly, this detail is
/// not part of <see cref="Weighing"/>; it is recorded for the dimensionless
/// "remote event" in the system log, and since 0.3.0 the Event Contract also
/// carries it on the trigger channel.
///
/// The payload is the serial number and the button, separated by a colon:
/// a wireless button is used by its serial number, which is printed on the
/// button. The wire contract comes from the HVM help page update_WIO.htm and
/// is documented in docs/lantronix-wireless-buttons.md.
/// </summary>
public readonly record struct RemoteTrigger
{
    private const char Separator = ':';

    public const int SerialNumberLength = 6;

    public string SerialNumber { get; }
    public int Button { get; }

    public RemoteTrigger(string serialNumber, int button)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serialNumber);
        if (serialNumber.Length != SerialNumberLength || !serialNumber.All(Uri.IsHexDigit))
            throw new ArgumentException($"'{serialNumber}' is not an Easywave serial number: {SerialNumberLength} hex digits expected.", nameof(serialNumber));
        if (button is < 0 or > 3)
            throw new ArgumentOutOfRangeException(nameof(button), button, "The Easywave button information is two bit, so 0 to 3.");

        // Upper-casing makes "a1b2c3" and "A1B2C3" equal records with the same payload.
        SerialNumber = serialNumber.ToUpperInvariant();
        Button = button;
    }

    public string ToPayload()
        => $"{SerialNumber}{Separator}{Button.ToString(CultureInfo.InvariantCulture)}";

    public override string ToString() => ToPayload();

    public static bool TryParse(string payload, [NotNullWhen(true)] out RemoteTrigger? trigger)
    {
        trigger = null;
        if (string.IsNullOrWhiteSpace(payload)) return false;

        // Only the first colon counts; any further colon lands in the button text, which
        // NumberStyles.None rejects.
        int separatorIndex = payload.IndexOf(Separator, StringComparison.Ordinal);
        // A missing separator gives -1 and a leading one gives 0, so both fail here; a trailing
        // one would leave no button. For "A1B2C3:2" the index is 6.
        if (separatorIndex <= 0 || separatorIndex == payload.Length - 1) return false;

        var serialNumber = payload[..separatorIndex];
        if (serialNumber.Length != SerialNumberLength || !serialNumber.All(Uri.IsHexDigit)) return false;

        // No sign is allowed: "3:-0" still parses as NumberStyles.Integer (leading
        // sign), but -0 is not a button. Separators like "1_2" are not accepted
        // either, which the invariant culture alone does not guarantee.
        if (!int.TryParse(payload[(separatorIndex + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int button)) return false;
        // NumberStyles.None still accepts any digit run, such as "7" or "02", so the two-bit range
        // is checked again.
        if (button is < 0 or > 3) return false;

        // The checks above mirror the constructor, so invalid input returns false instead of
        // throwing.
        trigger = new RemoteTrigger(serialNumber, button);
        return true;
    }
}
