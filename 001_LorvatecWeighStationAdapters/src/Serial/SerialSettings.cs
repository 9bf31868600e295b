namespace Lorvatec.WeighStation.Adapters.Serial;

/// <summary>
/// The port and speed of a serial device. Every device here talks 8 data bits, no parity and one
/// stop bit, so those are not settings.
/// </summary>
public sealed record SerialSettings(string PortName, int BaudRate);
