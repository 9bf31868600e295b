namespace Lorvatec.WeighStation.App.Station;

/// <summary>A remote heard since start: when it last pressed, which button, and how often.</summary>
public sealed record KnownRemote(string SerialNumber, DateTimeOffset LastSeen, int LastButton, int Presses);
