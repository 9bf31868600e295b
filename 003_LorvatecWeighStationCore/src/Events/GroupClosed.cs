/*
 * Sealed event record that holds only the GroupEvent base fields: group id, timestamp and actor.
 */
namespace Lorvatec.WeighStation.Core.Events;

public sealed record GroupClosed(Guid GroupId, DateTimeOffset At, string Actor) : GroupEvent(GroupId, At, Actor);
