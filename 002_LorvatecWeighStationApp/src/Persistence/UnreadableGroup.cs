namespace Lorvatec.WeighStation.App.Persistence;

/// <summary>A group whose log no longer rehydrates; it is reported, never dropped in silence.</summary>
public sealed record UnreadableGroup(Guid GroupId, string Reason);
