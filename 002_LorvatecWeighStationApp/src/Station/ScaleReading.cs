using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.App.Station;

/// <summary>
/// One observation of the physical scale. What the indicator's TM=0 live stream
/// looks like once it has been decoded — ADR 009, ADR 017.
/// </summary>
/// <param name="Gross">The gross figure as the indicator reports it.</param>
/// <param name="IndicatorTare">The tare the indicator is currently holding.</param>
/// <param name="Unit">The unit, for a log. The indicator lives in kilograms.</param>
/// <param name="At">When this reading was taken.</param>
/// <param name="Origin">Where the last tare came from.</param>
public sealed record ScaleReading(
    decimal Gross,
    decimal IndicatorTare,
    string Unit,
    ScaleStatus Status,
    WeightOrigin Origin,
    DateTimeOffset At,
    bool Reachable,
    string? Detail = null);
