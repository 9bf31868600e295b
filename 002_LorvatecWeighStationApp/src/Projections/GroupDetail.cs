using Lorvatec.WeighStation.Core.Identity;
using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.App.Projections;

/// <summary>A weighing as it appears in the group's list.</summary>
public sealed record WeighingLine(
    int Sequence,
    Guid Id,
    decimal? Gross,
    decimal? Weight,
    decimal IndicatorTare,
    WeightOrigin Origin,
    ScaleStatus ScaleStatus,
    string? AlibiReference,
    int? ContainerCount,
    DateTimeOffset MeasuredAt,
    string? TriggeredBy,
    WeighingState State,
    string? Note);

/// <summary>The detail pane: everything the receipt shows, already computed.</summary>
public sealed record GroupDetail(
    Guid Id,
    GroupNumber Number,
    string StationId,
    GroupState State,
    string? BoundRemoteId,
    TareContext Tare,
    string Reference,
    IReadOnlyDictionary<string, string> Fields,
    DateTimeOffset OpenedAt,
    DateTimeOffset? ClosedAt,
    DateTimeOffset? PrintedAt,
    decimal GrossTotal,
    decimal? TotalWeight,
    int AcceptedCount,
    int RejectedCount,
    int DiscardedCount,
    int? ContainerCount,
    decimal? AveragePerContainer,
    IReadOnlyList<WeighingLine> Weighings,
    IReadOnlyList<WeighingLine> Rejections);
