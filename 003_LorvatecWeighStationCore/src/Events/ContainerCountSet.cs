/*
 * Immutable event record with a nullable Count for a group; it forwards GroupId, At and Actor to
 * GroupEvent.
 */
namespace Lorvatec.WeighStation.Core.Events;

public sealed record ContainerCountSet(Guid GroupId, int? Count, DateTimeOffset At, string Actor)
    : GroupEvent(GroupId, At, Actor);
