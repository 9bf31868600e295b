namespace Lorvatec.WeighStation.Core.Events;

/// <summary>A waiting group took the remote that pressed first.</summary>
public sealed record RemoteBound(Guid GroupId, string RemoteId, DateTimeOffset At, string Actor)
    : GroupEvent(GroupId, At, Actor);
