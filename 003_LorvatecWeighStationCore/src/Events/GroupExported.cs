/*
 * Sealed event record that adds a Sink string to the group id, timestamp and actor it forwards to
 * GroupEvent.
 */
namespace Lorvatec.WeighStation.Core.Events;

public sealed record GroupExported(Guid GroupId, string Sink, DateTimeOffset At, string Actor)
    : GroupEvent(GroupId, At, Actor);
