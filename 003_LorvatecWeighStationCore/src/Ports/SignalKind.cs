namespace Lorvatec.WeighStation.Core.Ports;

/// <summary>What the signal device tells the driver outside.</summary>
public enum SignalKind
{
    Accepted,
    Rejected,
    GroupClosed,
    NotLevel,
    Overload,
}
