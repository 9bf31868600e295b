using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;
using Lorvatec.WeighStation.Adapters.Diagnostics;
using Lorvatec.WeighStation.Core.Model;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.Adapters.Simulation;

/// <summary>
/// A scanner on the desk that reads nothing, pushed to by hand.
/// </summary>
/// <remarks>
/// A physical scanner cannot answer a question, so an acknowledgement sent to one is
/// not delivered and is classified from that. This one is honest about not being a
/// device: it says so in Detail.
///
/// A scanner is entered, not polled, so scans are queued until they are listened for.
/// </remarks>
public sealed class SimulatedCommandInput : ICommandInput
{
    private readonly TimeProvider _time;
    private readonly RawTrafficBuffer _traffic;
    /// <summary>
    /// One queue per scanner with a single reader: ListenAsync should be enumerated by one listener
    /// at a time. Unbounded, so scans made before anyone listens wait here.
    /// </summary>
    private readonly Channel<InputEvent> _scans = Channel.CreateUnbounded<InputEvent>(
        new UnboundedChannelOptions { SingleReader = true });
    private DateTimeOffset? _lastScan;

    public SimulatedCommandInput(string sourceId, TimeProvider time, int ringBufferSize = 2000)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        ArgumentNullException.ThrowIfNull(time);
        SourceId = sourceId;
        _time = time;
        _traffic = new RawTrafficBuffer(ringBufferSize);
    }

    public string SourceId { get; }

    public DeviceHealth Health => new(SourceId, DeviceState.Healthy,
        "Simulator.", _time.GetUtcNow(), _lastScan, IsRequired: true);

    public IReadOnlyList<Core.Ports.RawTraffic> RecentTraffic => _traffic.Snapshot();

    /// <summary>Someone scans a code.</summary>
    public void Scan(string content)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(content);
        var received = _time.GetUtcNow();
        // Reported by Health as the time of last activity.
        _lastScan = received;

        // What the reader put on the wire: the content and its suffix.
        var raw = Convert.ToHexString(Encoding.Latin1.GetBytes(content + "\r\n"));
        _traffic.Add(received, TrafficDirection.Inbound, $"scan (simulated): {content}");
        // An unbounded channel accepts every write while its writer is open, and nothing here
        // completes it, so no scan is dropped.
        _scans.Writer.TryWrite(
            new InputEvent(SourceId, InputKind.Scan, content, received, raw));
    }

    public Task<bool> TryAcknowledgeAsync(
        CommandAcknowledgement acknowledgement, CancellationToken cancellationToken)
    {
        // Recorded, and nothing delivered: a scanner makes no sound.
        _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound,
            $"{acknowledgement} (simulated, no device)");
        // False tells the caller the acknowledgement was not delivered.
        return Task.FromResult(false);
    }

    /// <summary>
    /// The scans as they are read, the one the host listens on.
    /// </summary>
    public IAsyncEnumerable<InputEvent> ListenAsync(CancellationToken cancellationToken) =>
        ReadAllAsync(cancellationToken);

    private async IAsyncEnumerable<InputEvent> ReadAllAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Declared outside the try because a yield return may not sit in a try that has a
            // catch.
            InputEvent scan;
            try
            {
                scan = await _scans.Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the sequence quietly instead of throwing to the listener.
                yield break;
            }

            yield return scan;
        }
    }
}
