/*
 * Sealed event record that carries OpenFor as a TimeSpan alongside the base group id, timestamp
 * and actor.
 */
namespace Lorvatec.WeighStation.Core.Events;

public sealed record GroupMarkedOrphaned(Guid GroupId, TimeSpan OpenFor, DateTimeOffset At, string Actor)
    : GroupEvent(GroupId, At, Actor);
