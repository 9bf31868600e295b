/*
 * Sealed event record that adds a free-text Reason string to the base GroupEvent fields.
 */
namespace Lorvatec.WeighStation.Core.Events;

public sealed record GroupPaused(Guid GroupId, string Reason, DateTimeOffset At, string Actor) : GroupEvent(GroupId, At, Actor);
