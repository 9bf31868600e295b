namespace Lorvatec.WeighStation.App.Station;

/// <summary>
/// The two ways a group ends: finished, or continued by another group under the same number
/// (ADR 0040 Decision 2: two layers, two operators).
/// </summary>
public enum ClosingIntent
{
    /// <summary>
    /// The default close: the line and the loaded vehicle are done.
    /// </summary>
    Finish,

    /// <summary>
    /// The technician's switch: the shipment goes on as a separate group — another carton on the same
    /// vehicle. Admitted only behind the technician prompt (ADR 0040 Decision 2).
    /// </summary>
    Continue,
}
