using Lorvatec.WeighStation.App.Station;
using Microsoft.AspNetCore.SignalR;

namespace Lorvatec.WeighStation.Host.Surfaces;

/// <summary>
/// The operator and technician surfaces' live line to the station, at /hubs/station. Every
/// connected surface counts for <see cref="SurfaceAudience"/>, so the scale is watched only while
/// someone looks.
/// </summary>
public sealed class StationHub(SurfaceAudience audience, HubStationNotifier notifier) : Hub
{
    /// <summary>The SignalR group that hears refused presses (ADR 0040 Decision 4).</summary>
    public const string Technicians = "technicians";

    public override async Task OnConnectedAsync()
    {
        audience.Joined();
        await base.OnConnectedAsync().ConfigureAwait(false);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        audience.Left();
        await base.OnDisconnectedAsync(exception).ConfigureAwait(false);
    }

    /// <summary>A technician surface asks for the refusals.</summary>
    public Task JoinTechnicians() => Groups.AddToGroupAsync(Context.ConnectionId, Technicians);

    /// <summary>This panel waits for a scan; the next code the scanner reads goes to it (ADR 0049).</summary>
    public void ExpectScan() => notifier.ExpectScanFrom(Context.ConnectionId);
}
