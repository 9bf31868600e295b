namespace Lorvatec.WeighStation.App.Configuration;

/// <summary>
/// What kind of value a setting holds (ADR 0048).
/// </summary>
public enum SettingKind
{
    Text,
    Integer,
    Decimal,
    Duration,
    Choice,
    Flag,
    /// <summary>
    /// A serial port name, such as COM4, kept apart from plain Text.
    /// </summary>
    SerialPort,
}

/// <summary>
/// Which module a setting belongs to (ADR 0048).
/// </summary>
public enum SettingModule
{
    Station,
    Scale,
    Trigger,
    CommandInput,
    Printer,
    Signal,
    /// <summary>
    /// Mirrors the configuration sections the validator checks, with Station for the top-level
    /// keys.
    /// </summary>
    Webhook,
}
