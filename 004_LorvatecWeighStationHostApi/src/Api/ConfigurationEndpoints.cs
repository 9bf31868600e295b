using System.Text.Json;
using System.Text.Json.Nodes;
using Lorvatec.WeighStation.App.Configuration;
using Microsoft.Extensions.Options;

namespace Lorvatec.WeighStation.Host.Api;

/// <summary>
/// The configuration surface: the catalog's modules with each setting's current value, and
/// changes written to the operator's station.json. Changes take effect at the next start.
/// </summary>
public static class ConfigurationEndpoints
{
    public static IEndpointRouteBuilder MapConfigurationEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/configuration", (IOptions<StationOptions> options) =>
        {
            // The values the station runs with, defaults included, looked up by each key's path.
            JsonNode? running = JsonSerializer.SerializeToNode(options.Value);
            return ConfigurationCatalog.Modules.Select(module => new
            {
                module.Module,
                module.Title,
                module.Description,
                module.Device,
                Settings = ConfigurationCatalog.Of(module.Module).Select(setting => new
                {
                    Setting = setting,
                    Value = setting.Key.Split(':').Skip(1).Aggregate(running, (node, name) => node?[name]),
                }),
            });
        });

        // Nothing is written unless every key is known and the whole result validates.
        app.MapPut("/api/configuration", async (ConfigurationBody body, StationPaths paths, CancellationToken cancellationToken) =>
        {
            var unknown = body.Changes.Keys.Where(key => ConfigurationCatalog.Find(key) is null).ToList();
            if (unknown.Count > 0)
            {
                return ApiResults.Invalid(unknown.Select(key => $"'{key}' is not a setting of this station."));
            }

            JsonObject settings = await StationSettingsFile.ReadAsync(paths, cancellationToken).ConfigureAwait(false);
            foreach (var (key, value) in body.Changes)
            {
                StationSettingsFile.Set(settings, ConfigurationCatalog.Find(key)!.Key, value);
            }

            var next = new ConfigurationBuilder().AddStationSettings(paths, [], settings).Build()
                .GetSection(StationOptions.Section).Get<StationOptions>() ?? new StationOptions();
            var validation = new StationOptionsValidator().Validate(null, next);
            if (validation.Failed)
            {
                return ApiResults.Invalid(validation.Failures);
            }

            await StationSettingsFile.WriteAsync(paths, settings, cancellationToken).ConfigureAwait(false);
            return Results.Ok(new
            {
                Changed = body.Changes.Keys,
                Message = $"Written to {StationSettingsFile.Name}; the changes take effect at the next start.",
            });
        });

        return app;
    }
}
