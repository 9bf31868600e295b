/*
 * Event recording that one weighing, identified by its id and sequence, was discarded; the reason
 * may be null.
 */
namespace Lorvatec.WeighStation.Core.Events;

public sealed record WeighingDiscarded(
    Guid GroupId,
    Guid WeighingId,
    int Sequence,
    string? Reason,
    DateTimeOffset At,
    string Actor) : GroupEvent(GroupId, At, Actor);
