namespace Lorvatec.WeighStation.App.Station;

/// <summary>
/// Opening a group: with a remote's serial, or none to let the first registered remote that
/// presses bind it.
/// </summary>
public sealed record OpenGroupRequest(
    string? RemoteSerial,
    string? Reference = null,
    IReadOnlyDictionary<string, string>? Fields = null,
    int? ContainerCount = null);
