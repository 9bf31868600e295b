namespace Lorvatec.WeighStation.Core.Model;

/// <summary>Where a tare value came from: the scale, the keyboard, or the group before.</summary>
public enum TareSource
{
    Measured,
    Entered,
    Copied,
}
