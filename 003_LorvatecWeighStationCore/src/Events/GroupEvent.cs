namespace Lorvatec.WeighStation.Core.Events;

/// <summary>
/// One fact in a group's log: which group, when, and who caused it. Every event of the log
/// derives from this, so the store and the aggregate handle them alike.
/// </summary>
public abstract record GroupEvent(Guid GroupId, DateTimeOffset At, string Actor);
