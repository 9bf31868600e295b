/*
 * Sealed event record with no data of its own beyond the GroupEvent fields it forwards.
 */
namespace Lorvatec.WeighStation.Core.Events;

public sealed record GroupResumed(Guid GroupId, DateTimeOffset At, string Actor) : GroupEvent(GroupId, At, Actor);
