using Lorvatec.WeighStation.Adapters.Diagnostics;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.Adapters.Simulation;

/// <summary>
/// A beacon, siren or relay board that makes no sound.
/// </summary>
/// <remarks>
/// A physical signal cannot be read back, so the signal is recorded as traffic
/// and nothing more: the host runs the same whether a device is fitted or not.
/// </remarks>
public sealed class SimulatedSignalDevice : ISignalDevice
{
    private readonly TimeProvider _time;
    private readonly RawTrafficBuffer _traffic;
    private DateTimeOffset? _lastSignal;

    /// <summary>
    /// A smaller default buffer than the scale and scanner use.
    /// </summary>
    public SimulatedSignalDevice(string sourceId, TimeProvider time, int ringBufferSize = 200)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        ArgumentNullException.ThrowIfNull(time);
        SourceId = sourceId;
        _time = time;
        _traffic = new RawTrafficBuffer(ringBufferSize);
    }

    public string SourceId { get; }

    /// <summary>
    /// Only the latest signal is kept here. Earlier ones survive only in the traffic buffer.
    /// </summary>
    public SignalKind? LastSignal { get; private set; }

    public DeviceHealth Health => new(SourceId, DeviceState.Healthy,
        "Simulator, nothing is wired: the signal is recorded, not sounded.",
        _time.GetUtcNow(), _lastSignal, IsRequired: true);

    public IReadOnlyList<RawTraffic> RecentTraffic => _traffic.Snapshot();

    public Task SignalAsync(SignalKind kind, CancellationToken cancellationToken)
    {
        // A cancelled signal is neither recorded nor remembered.
        cancellationToken.ThrowIfCancellationRequested();
        var at = _time.GetUtcNow();
        LastSignal = kind;
        _lastSignal = at;
        _traffic.Add(at, Core.Ports.TrafficDirection.Outbound, $"signal {kind}");
        // Completes at once: there is no device to wait for.
        return Task.CompletedTask;
    }
}
