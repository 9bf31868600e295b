/*
 * Sealed event record whose boolean Reprint flag sits beside the forwarded group id, timestamp and
 * actor.
 */
namespace Lorvatec.WeighStation.Core.Events;

public sealed record LabelPrinted(Guid GroupId, bool Reprint, DateTimeOffset At, string Actor)
    : GroupEvent(GroupId, At, Actor);
