using Lorvatec.WeighStation.App.Projections;
using Lorvatec.WeighStation.App.Station;
using Lorvatec.WeighStation.Core.Ports;
using Microsoft.AspNetCore.SignalR;

namespace Lorvatec.WeighStation.Host.Surfaces;

/// <summary>
/// Tells the surfaces through <see cref="StationHub"/>: each message under its method's name
/// without "Async". Refused presses go to technicians only, a scanned code only to the panel that
/// asked last, everything else to every client.
/// </summary>
public sealed class HubStationNotifier(IHubContext<StationHub> hub) : IStationNotifier
{
    private volatile string? _scanPanel;

    /// <summary>Makes <paramref name="connectionId"/> the panel the next scanned codes go to.</summary>
    public void ExpectScanFrom(string connectionId) => _scanPanel = connectionId;

    public Task GroupChangedAsync(GroupDetail group, CancellationToken cancellationToken) =>
        hub.Clients.All.SendAsync("GroupChanged", group, cancellationToken);

    public Task TriggerRefusedAsync(TriggerRefused refusal, CancellationToken cancellationToken) =>
        hub.Clients.Group(StationHub.Technicians).SendAsync("TriggerRefused", refusal, cancellationToken);

    public Task RemotePressedAsync(RemotePress press, CancellationToken cancellationToken) =>
        hub.Clients.All.SendAsync("RemotePressed", press, cancellationToken);

    /// <summary>A code nobody asked for reaches no one.</summary>
    public Task CodeScannedAsync(CodeScanned scan, CancellationToken cancellationToken) =>
        _scanPanel is { } panel
            ? hub.Clients.Client(panel).SendAsync("CodeScanned", scan, cancellationToken)
            : Task.CompletedTask;

    public Task DeviceHealthChangedAsync(DeviceHealth health, CancellationToken cancellationToken) =>
        hub.Clients.All.SendAsync("DeviceHealthChanged", health, cancellationToken);

    public Task ScaleReadingChangedAsync(ScaleReading reading, CancellationToken cancellationToken) =>
        hub.Clients.All.SendAsync("ScaleReadingChanged", reading, cancellationToken);
}
