namespace Lorvatec.WeighStation.App.Station;

/// <summary>
/// A remote as the inventory page lists it: what the store says of a registered one, and what was
/// heard of it since start. A remote only heard has no name and is not enabled.
/// </summary>
public sealed record RemoteOverview(
    string SerialNumber,
    string? Name,
    bool Registered,
    bool Enabled,
    DateTimeOffset? LearnedAt,
    string? Note,
    DateTimeOffset? LastSeen,
    int? LastButton,
    int Presses);
