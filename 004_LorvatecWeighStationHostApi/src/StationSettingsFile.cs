using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lorvatec.WeighStation.App.Configuration;

namespace Lorvatec.WeighStation.Host;

/// <summary>
/// The operator's settings file in the data root: it overrides the program's appsettings.json,
/// and the configuration surface writes its changes there.
/// </summary>
public static class StationSettingsFile
{
    public const string Name = "station.json";

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// The station's configuration: the program's appsettings.json, then station.json (or the
    /// <paramref name="settings"/> about to be written there), then the environment and the
    /// command line.
    /// </summary>
    public static IConfigurationBuilder AddStationSettings(this IConfigurationBuilder configuration, StationPaths paths, string[] args, JsonObject? settings = null)
    {
        configuration.AddJsonFile(Path.Combine(paths.ProgramDirectory, "appsettings.json"), optional: false);
        if (settings is null)
        {
            configuration.AddJsonFile(paths.InDataRoot(Name), optional: true);
        }
        else
        {
            configuration.AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(settings.ToJsonString())));
        }

        return configuration.AddEnvironmentVariables().AddCommandLine(args);
    }

    public static async Task<JsonObject> ReadAsync(StationPaths paths, CancellationToken cancellationToken)
    {
        string path = paths.InDataRoot(Name);
        if (!File.Exists(path))
        {
            return new JsonObject();
        }

        await using var file = File.OpenRead(path);
        return await JsonNode.ParseAsync(file, cancellationToken: cancellationToken).ConfigureAwait(false) as JsonObject ?? new JsonObject();
    }

    public static Task WriteAsync(StationPaths paths, JsonObject settings, CancellationToken cancellationToken) =>
        File.WriteAllTextAsync(paths.InDataRoot(Name), settings.ToJsonString(Indented), cancellationToken);

    /// <summary>Sets the value at a configuration path such as Station:Scale:Port; null removes it.</summary>
    public static void Set(JsonObject settings, string key, string? value)
    {
        string[] path = key.Split(':');
        JsonObject section = settings;
        foreach (string name in path[..^1])
        {
            if (section[name] is not JsonObject child)
            {
                child = new JsonObject();
                section[name] = child;
            }

            section = child;
        }

        if (value is null)
        {
            section.Remove(path[^1]);
        }
        else
        {
            section[path[^1]] = value;
        }
    }
}
