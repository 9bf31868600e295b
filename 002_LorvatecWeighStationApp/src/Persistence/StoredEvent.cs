/*
 * Wraps a group event with its sequence, recording time and time-uncertainty flag.
 */
using Lorvatec.WeighStation.Core.Events;
namespace Lorvatec.WeighStation.App.Persistence;

public sealed record StoredEvent(long Sequence, GroupEvent Event, bool TimeUncertain, DateTimeOffset RecordedAt);
