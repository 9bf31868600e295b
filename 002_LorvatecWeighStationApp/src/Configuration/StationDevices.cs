namespace Lorvatec.WeighStation.App.Configuration;

/// <summary>
/// The well-known device names each hardware module registers under, named once (ADR 0048). Pages
/// read a device from Diagnostics by this, so a module changing its registration name is one
/// place, not a grep over the pages.
/// </summary>
public static class StationDevices
{
    public const string Scale = "scale";
    /// <summary>
    /// The numeric suffix makes this a per-device name rather than a module name; changing it
    /// renames the device that pages look up.
    /// </summary>
    public const string Trigger = "remote-rx-1";
    public const string Scanner = "scanner-1";
    public const string Printer = "printer";
    public const string Signal = "signal";
}
