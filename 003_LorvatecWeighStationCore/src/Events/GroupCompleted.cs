/*
 * Event recording that a group was completed, with its identifier, time and actor.
 */
namespace Lorvatec.WeighStation.Core.Events;

public sealed record GroupCompleted(
    Guid GroupId,
    DateTimeOffset At,
    string Actor) : GroupEvent(GroupId, At, Actor);
