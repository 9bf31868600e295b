using Lorvatec.WeighStation.Core.Identity;

namespace Lorvatec.WeighStation.Core.Events;

/// <summary>
/// The first event of every group; it carries the identity the rest of the log refers to.
/// </summary>
public sealed record GroupOpened(
    Guid GroupId,
    GroupNumber Number,
    string StationId,
    string? BoundRemoteId,
    string? Reference,
    IReadOnlyDictionary<string, string> Fields,
    DateTimeOffset At,
    string Actor) : GroupEvent(GroupId, At, Actor);
