namespace Lorvatec.WeighStation.Core.Ports;

/// <summary>
/// One snapshot of a device's health, replaced whole so a reader never sees half of two.
/// </summary>
/// <param name="SourceId">The device name, one of StationDevices.</param>
/// <param name="Detail">Why the state is what it is, in words for the technician.</param>
/// <param name="CheckedAt">When this snapshot was taken.</param>
/// <param name="LastContact">When the device was last heard, or null when never.</param>
/// <param name="Inhibited">True while the device is held back on purpose.</param>
/// <param name="IsRequired">True when the station cannot weigh without it.</param>
public sealed record DeviceHealth(
    string SourceId,
    DeviceState State,
    string? Detail,
    DateTimeOffset CheckedAt,
    DateTimeOffset? LastContact,
    bool Inhibited = false,
    bool IsRequired = false);
