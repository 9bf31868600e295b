namespace Lorvatec.WeighStation.App.Configuration;

/// <summary>
/// A module of the configuration surface; Device is the StationDevices name of its device, null
/// for the modules that have none.
/// </summary>
public sealed record SettingModuleInfo(SettingModule Module, string Title, string Description, string? Device);
