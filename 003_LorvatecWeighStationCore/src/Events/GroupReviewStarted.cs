/*
 * Sealed positional record that only forwards group id, timestamp and actor to GroupEvent.
 */
namespace Lorvatec.WeighStation.Core.Events;

public sealed record GroupReviewStarted(Guid GroupId, DateTimeOffset At, string Actor) : GroupEvent(GroupId, At, Actor);
