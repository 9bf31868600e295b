/*
 * Event recording an accepted weighing in a group, with its gross and indicator tare weights,
 * where the weight came from, and an optional alibi reference and container count; MeasuredAt is
 * kept apart from the event time At.
 */
using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.Core.Events;

public sealed record WeighingAccepted(
    Guid GroupId,
    Guid WeighingId,
    int Sequence,
    decimal Gross,
    decimal IndicatorTare,
    WeightOrigin Origin,
    string? AlibiReference,
    int? ContainerCount,
    DateTimeOffset MeasuredAt,
    DateTimeOffset At,
    string Actor) : GroupEvent(GroupId, At, Actor);
