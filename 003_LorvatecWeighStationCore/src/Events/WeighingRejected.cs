/*
 * Event recording a weighing that was rejected, together with the scale status; the gross weight
 * may be null.
 */
using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.Core.Events;

public sealed record WeighingRejected(
    Guid GroupId,
    Guid WeighingId,
    int Sequence,
    ScaleStatus Status,
    decimal? Gross,
    DateTimeOffset At,
    string Actor) : GroupEvent(GroupId, At, Actor);
