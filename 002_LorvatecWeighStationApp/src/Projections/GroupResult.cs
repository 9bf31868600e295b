using Lorvatec.WeighStation.Core.Identity;

namespace Lorvatec.WeighStation.App.Projections;

/// <summary>
/// What a closed group amounts to: the figures the label prints. TotalWeight is net of the tare
/// on every accepted lift; TimeUncertain says the station's clock had stepped back.
/// </summary>
public sealed record GroupResult(
    Guid Id,
    GroupNumber Number,
    string StationId,
    decimal TotalWeight,
    decimal Tare,
    int AcceptedCount,
    int RejectedCount,
    int ContainerCount,
    string? Reference,
    IReadOnlyDictionary<string, string> Fields,
    DateTimeOffset OpenedAt,
    DateTimeOffset ClosedAt,
    bool TimeUncertain);
