namespace Lorvatec.WeighStation.App.Station;

/// <summary>
/// How a group's tare value came to be (ADR 0040 Decision 5).
/// </summary>
public enum TareAcquisition
{
    /// <summary>
    /// Taken from a weighing — reweigh before close, or the stub's own weighing.
    /// </summary>
    Weighed,

    /// <summary>
    /// Keyed in: a recorded value, no fresh measurement — the stub when no trustworthy reading is there.
    /// </summary>
    Entered,
}
