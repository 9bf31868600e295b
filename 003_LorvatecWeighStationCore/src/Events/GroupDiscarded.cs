/*
 * Event recording that a whole group was discarded, with a required reason.
 */
namespace Lorvatec.WeighStation.Core.Events;

public sealed record GroupDiscarded(
    Guid GroupId,
    string Reason,
    DateTimeOffset At,
    string Actor) : GroupEvent(GroupId, At, Actor);
