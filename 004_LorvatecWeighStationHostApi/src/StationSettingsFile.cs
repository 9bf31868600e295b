namespace Lorvatec.WeighStation.Host;

/// <summary>
/// The operator's settings file in the data root: it overrides the program's appsettings.json,
/// and the configuration surface writes its changes there.
/// </summary>
public static class StationSettingsFile
{
    public const string Name = "station.json";
}
