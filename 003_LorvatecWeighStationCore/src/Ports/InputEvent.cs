namespace Lorvatec.WeighStation.Core.Ports;

/// <summary>
/// One input from a device, already decoded: a scan's text, or a press as
/// <c>SERIAL:BUTTON</c>. RawHex keeps the bytes it came from, for the technician.
/// </summary>
public sealed record InputEvent(string SourceId, InputKind Kind, string Payload, DateTimeOffset At, string? RawHex);
