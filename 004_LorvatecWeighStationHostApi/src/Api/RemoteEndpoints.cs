/*
 * Maps the remote inventory routes. Each passes route and body values to RemoteService and answers
 * its outcome through ApiResults.From; only the heard list comes from WeighingService.
 */
using Lorvatec.WeighStation.App.Station;

namespace Lorvatec.WeighStation.Host.Api;

/// <summary>The remote inventory under /api/remotes: read a body, call <see cref="RemoteService"/>, answer its outcome.</summary>
public static class RemoteEndpoints
{
    public static IEndpointRouteBuilder MapRemoteEndpoints(this IEndpointRouteBuilder app)
    {
        var remotes = app.MapGroup("/api/remotes");

        remotes.MapGet("", (RemoteService inventory, CancellationToken cancellationToken) =>
            inventory.ListAsync(cancellationToken));

        // The serial comes from the body, not the path.
        remotes.MapPut("", async (RemoteBody body, RemoteService inventory, CancellationToken cancellationToken) =>
            ApiResults.From(await inventory.SaveAsync(body.SerialNumber, body.Name, body.Note, cancellationToken).ConfigureAwait(false)));

        remotes.MapPut("/{serial}/enabled", async (string serial, EnabledBody body, RemoteService inventory, CancellationToken cancellationToken) =>
            ApiResults.From(await inventory.SetEnabledAsync(serial, body.Enabled, cancellationToken).ConfigureAwait(false)));

        remotes.MapDelete("/{serial}", async (string serial, RemoteService inventory, CancellationToken cancellationToken) =>
            ApiResults.From(await inventory.DeleteAsync(serial, cancellationToken).ConfigureAwait(false)));

        // Asks the weighing service rather than the inventory, so the answer reflects the remotes
        // the station reports as heard.
        remotes.MapGet("/heard", (WeighingService station) => station.KnownRemotes());

        return app;
    }
}
