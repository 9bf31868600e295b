/*
 * Maps the routes for the live weight and device status and, under /api/simulator, the routes that
 * drive simulated devices. Each simulator route is mapped only when the container resolves that
 * simulated device by its concrete type at mapping time, which happens when its module's driver is
 * the simulator. Otherwise the route does not exist.
 */
using Lorvatec.WeighStation.Adapters.Simulation;
using Lorvatec.WeighStation.App.Station;
using Lorvatec.WeighStation.Core.Model;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.Host.Api;

/// <summary>
/// The live weight, each device's health and traffic, and the simulator controls, which exist
/// only while their module runs its simulator.
/// </summary>
public static class DeviceEndpoints
{
    public static IEndpointRouteBuilder MapDeviceEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/scale", (ScaleMonitor monitor, CancellationToken cancellationToken) => monitor.ReadAsync(cancellationToken));

        // Every registered adapter is listed, one per module, since each device is registered once
        // as an IDeviceAdapter.
        app.MapGet("/api/devices", (IEnumerable<IDeviceAdapter> devices) => devices.Select(device => device.Health));

        // SourceId must match the route name exactly, letter case included.
        app.MapGet("/api/devices/{name}", (string name, IEnumerable<IDeviceAdapter> devices) =>
            devices.FirstOrDefault(device => device.SourceId == name) is { } found
                ? Results.Ok(new { found.Health, found.RecentTraffic })
                : Results.NotFound());

        var simulator = app.MapGroup("/api/simulator");
        // Resolving here builds the simulated scale's singleton at mapping time, and the routes
        // below capture that one instance.
        if (app.ServiceProvider.GetService<SimulatedScale>() is { } scale)
        {
            simulator.MapPost("/scale/load", (LoadBody body) =>
            {
                scale.PlaceLoad(body.Gross);
                return Results.NoContent();
            });
            simulator.MapPut("/scale/indicator-tare", (IndicatorTareBody body) =>
            {
                scale.IndicatorTare = body.Value;
                return Results.NoContent();
            });
        }

        if (app.ServiceProvider.GetService<SimulatedCommandInput>() is { } scanner)
        {
            simulator.MapPost("/scanner/scan", (ScanBody body) =>
            {
                if (string.IsNullOrWhiteSpace(body.Content))
                {
                    return ApiResults.Invalid("A scan carries content.");
                }

                scanner.Scan(body.Content);
                return Results.NoContent();
            });
        }

        if (app.ServiceProvider.GetService<SimulatedTriggerSource>() is { } receiver)
        {
            simulator.MapPost("/remotes/{serial}/press/{button}", (string serial, string button) =>
            {
                // The route values are joined into the "serial:button" text that
                // RemoteTrigger.TryParse reads.
                if (!RemoteTrigger.TryParse($"{serial}:{button}", out var trigger))
                {
                    return ApiResults.Invalid($"'{serial}' button '{button}' is no remote press: six hex digits and a button 0 to 3.");
                }

                receiver.Press(trigger.Value);
                return Results.NoContent();
            });
        }

        return app;
    }
}
