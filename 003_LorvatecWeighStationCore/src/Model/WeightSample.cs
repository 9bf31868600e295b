using System;

namespace Lorvatec.WeighStation.Core.Model;

/// <summary>
/// One reading decoded from the indicator. Only
/// <see cref="ScaleStatus.Stable"/> samples count as accepted;
/// the rest exist so the UI can say *why* a reading was refused.
/// </summary>
/// <param name="Gross">Gross weight.</param>
/// <param name="IndicatorTare">Tare value as reported by the indicator itself.</param>
/// <param name="Unit">
/// Unit string from the indicator when present in its response, e.g. <c>"kg"</c> - <c>null</c>
/// when absent.
/// </param>
/// <param name="Status">The scale status of this reading.</param>
/// <param name="Origin">Where this reading came from.</param>
/// <param name="AlibiReference">
/// An opaque, caller-supplied tag carried through unchanged. Optional.
/// </param>
/// <param name="At">Local timestamp when this sample was taken.</param>
/// <param name="RawFrame">The raw frame as received, or <c>null</c> when there is none.</param>
public sealed record WeightSample(
    decimal Gross,
    decimal IndicatorTare,
    string? Unit,
    ScaleStatus Status,
    WeightOrigin Origin,
    string? AlibiReference,
    DateTimeOffset At,
    string? RawFrame
)
{
    /// <summary>Convenience - true when the sample is stable.</summary>
    public bool Accepted => Status == ScaleStatus.Stable;
}
