namespace Lorvatec.WeighStation.App.Persistence;

/// <summary>A remote in the station's inventory: its serial in upper case, its unique name, and whether it may drive a group.</summary>
public sealed record RegisteredRemote(string SerialNumber, string Name, bool Enabled, DateTimeOffset LearnedAt, string? Note);
