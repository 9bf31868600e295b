using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Lorvatec.WeighStation.Adapters.Diagnostics;
using Lorvatec.WeighStation.Core.Model;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.Adapters.Simulation;

/// <summary>
/// A radio receiver with no radio, pressed by hand from the simulator controls.
/// </summary>
/// <remarks>
/// Presses are queued until they are listened for, so a press made before the host listens is
/// not lost.
/// </remarks>
public sealed class SimulatedTriggerSource : ITriggerSource
{
    private readonly TimeProvider _time;
    private readonly RawTrafficBuffer _traffic;
    private readonly Channel<InputEvent> _presses = Channel.CreateUnbounded<InputEvent>(
        new UnboundedChannelOptions { SingleReader = true });
    private DateTimeOffset? _lastPress;

    public SimulatedTriggerSource(string sourceId, TimeProvider time, int ringBufferSize = 2000)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        ArgumentNullException.ThrowIfNull(time);
        SourceId = sourceId;
        _time = time;
        _traffic = new RawTrafficBuffer(ringBufferSize);
    }

    public string SourceId { get; }

    public DeviceHealth Health => new(SourceId, DeviceState.Healthy,
        "Simulator.", _time.GetUtcNow(), _lastPress, IsRequired: true);

    public IReadOnlyList<RawTraffic> RecentTraffic => _traffic.Snapshot();

    /// <summary>Someone presses a button on a remote.</summary>
    public void Press(RemoteTrigger trigger)
    {
        var received = _time.GetUtcNow();
        _lastPress = received;
        _traffic.Add(received, TrafficDirection.Inbound, $"press (simulated): {trigger.ToPayload()}");
        _presses.Writer.TryWrite(new InputEvent(SourceId, InputKind.Trigger, trigger.ToPayload(), received, null));
    }

    public async IAsyncEnumerable<InputEvent> ListenAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            InputEvent press;
            try
            {
                press = await _presses.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                yield break;
            }

            yield return press;
        }
    }
}
