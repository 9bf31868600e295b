using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.App.Station;

/// <summary>
/// A scanned trigger the engine refused to act on. Reason at the register,
/// ADR 017 — this is the observation.
/// </summary>
public sealed record TriggerRefused(
    string RemotePayload,
    string Code,
    string Detail,
    DateTimeOffset At,
    string? Group = null,
    GroupState? State = null,
    decimal? Tare = null,
    decimal? Gross = null);
