using Lorvatec.WeighStation.App.Projections;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.App.Station;

/// <summary>
/// What the display learns and when (ADR 0013). One call per mutation keeps the operator page and any
/// open terminal woken at the same moment (ARCHITEKTUR.md 7.3, ADR 0031).
/// </summary>
/// <remarks>
/// The notifier consumes the precomputed DTO only — it never reads projections back (ADR 0031).
/// It exists as a seam so tests can record invocations without a SignalR host.
///
/// GroupChangedAsync is the station's own information (the shared state every terminal holds, plus the
/// operator page); TriggerRefusedAsync goes to the few technician clients and only them (ADR 0040
/// Decision 4); RemotePressedAsync is the same line's own news, press or handheld scan, to that line's
/// panel (ADR 0041). CodeScannedAsync is the other way round: what the operator's scanner read, for the
/// one panel that asked for something to be scanned (ADR 0049).
/// </remarks>
public interface IStationNotifier
{
    /// <summary>
    /// Sends the whole precomputed detail on every change rather than a difference, so a client can
    /// redraw from this one call.
    /// </summary>
    Task GroupChangedAsync(GroupDetail group, CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the group change, this must not reach operator clients; only technician clients
    /// receive it.
    /// </summary>
    Task TriggerRefusedAsync(TriggerRefused refusal, CancellationToken cancellationToken);

    Task RemotePressedAsync(RemotePress press, CancellationToken cancellationToken);

    /// <summary>
    /// Goes only to the panel that asked for a scan, not to every client.
    /// </summary>
    Task CodeScannedAsync(CodeScanned scan, CancellationToken cancellationToken);

    /// <summary>
    /// The operator page refreshes its connection-status light on this (ADR 0024): a device's health
    /// changed — connected, or parked as lost. Plain information for everyone (ADR 0031), so every client
    /// receives it.
    /// </summary>
    Task DeviceHealthChangedAsync(DeviceHealth health, CancellationToken cancellationToken);

    /// <summary>
    /// The live scale reading for the register panel (ARCHITEKTUR.md 7.3).
    /// </summary>
    Task ScaleReadingChangedAsync(ScaleReading reading, CancellationToken cancellationToken);
}
