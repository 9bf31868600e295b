/*
 * Maps a scanner firmware string to a model name by matching it against a fixed table of prefixes,
 * ignoring case. It also builds a short description that includes the model when a prefix matches.
 * Describe throws on null or blank firmware, while ModelOf returns null for it.
 */
namespace Lorvatec.WeighStation.Adapters.Command;

/// <summary>
/// Bekannte Scanner-Modelle und ihre Firmware-Präfixe.
/// </summary>
public static class ScannerModels
{
    private static readonly (string prefix, string model)[] Known =
    [
        ("PAAGVS00", "DS3608"),
        ("PAACZS00", "DS8108")
    ];

    /// <returns>Bezeichnung eines bekannten Modells, sonst <c>null</c>.</returns>
    public static string? ModelOf(string firmware)
    {
        if (string.IsNullOrWhiteSpace(firmware))
            return null;

        // The table is checked in order and the first matching prefix wins, so "paagvs00…" gives
        // "DS3608" despite the case difference.
        foreach (var (prefix, model) in Known)
            if (firmware.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return model;

        return null;
    }

    public static string Describe(string firmware)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(firmware);
        string? model = ModelOf(firmware);
        // For an unknown firmware such as "X1", the text is just "Firmware X1."
        return model is null
            ? $"Firmware {firmware}."
            : $"{model}, Firmware {firmware}.";
    }
}
