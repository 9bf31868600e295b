using Lorvatec.WeighStation.Adapters.Diagnostics;
using Lorvatec.WeighStation.Adapters.Serial;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.Adapters.Signal;

/// <summary>
/// A siren on one relay of a serial relay board (ARCHITEKTUR.md 11.3): a signal is a count of
/// tones, short for <see cref="SignalKind.Accepted"/> and <see cref="SignalKind.GroupClosed"/>,
/// long for every other kind, with a gap between them.
/// </summary>
/// <remarks>
/// The board is opened at start and, after it was lost, again at the next signal. A board that
/// cannot be opened or leaves a command unanswered is reported Unreachable in health and traffic;
/// the signal is then lost, never thrown at the weighing that asked for it. One signal sounds at a
/// time, and a relay is always opened again after its tone.
/// </remarks>
public sealed class RelaySignalDevice : ISignalDevice, IDisposable
{
    private readonly string _portName;
    private readonly RelaySignalTuning _tuning;
    private readonly Func<SignalKind, int> _tonesFor;
    private readonly IRelayBoardFactory _boards;
    private readonly TimeProvider _time;
    private readonly RawTrafficBuffer _traffic;
    private readonly SemaphoreSlim _line = new(1, 1);
    private IRelayBoard? _board;
    private DeviceHealth _health;

    /// <param name="tonesFor">How many tones a kind of signal sounds.</param>
    public RelaySignalDevice(
        string sourceId,
        string portName,
        RelaySignalTuning tuning,
        Func<SignalKind, int> tonesFor,
        IRelayBoardFactory boards,
        TimeProvider time)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(portName);
        ArgumentNullException.ThrowIfNull(tuning);
        ArgumentNullException.ThrowIfNull(tonesFor);
        ArgumentNullException.ThrowIfNull(boards);
        ArgumentNullException.ThrowIfNull(time);
        SourceId = sourceId;
        _portName = portName;
        _tuning = tuning;
        _tonesFor = tonesFor;
        _boards = boards;
        _time = time;
        _traffic = new RawTrafficBuffer(tuning.RingBufferSize);
        _health = new DeviceHealth(sourceId, DeviceState.Offline, "Not opened yet.", time.GetUtcNow(), null, IsRequired: true);
        _board = TryOpen();
    }

    public string SourceId { get; }

    public DeviceHealth Health => Volatile.Read(ref _health);

    public IReadOnlyList<RawTraffic> RecentTraffic => _traffic.Snapshot();

    public async Task SignalAsync(SignalKind kind, CancellationToken cancellationToken)
    {
        int tones = _tonesFor(kind);
        TimeSpan length = kind is SignalKind.Accepted or SignalKind.GroupClosed ? _tuning.ShortTone : _tuning.LongTone;

        await _line.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _board ??= TryOpen();
            if (_board is not { } board)
            {
                _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound, $"{kind} not sounded: no board on {_portName}");
                return;
            }

            for (int tone = 0; tone < tones; tone++)
            {
                if (tone > 0)
                {
                    await Task.Delay(_tuning.Gap, _time, cancellationToken).ConfigureAwait(false);
                }

                board.Set(_tuning.Channel, true);
                try
                {
                    await Task.Delay(length, _time, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    board.Set(_tuning.Channel, false);
                }
            }

            DateTimeOffset now = _time.GetUtcNow();
            _traffic.Add(now, TrafficDirection.Outbound, $"{kind}: {tones} x {length.TotalMilliseconds:0} ms on relay {_tuning.Channel}");
            SetHealth(DeviceState.Healthy, Describe(board), now);
        }
        catch (Exception exception) when (IsBoardFault(exception))
        {
            _board?.Dispose();
            _board = null;
            SetHealth(DeviceState.Unreachable, $"{_portName} did not take the command: {exception.Message}", Health.LastContact);
            _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound, $"{kind} failed: {exception.Message}");
        }
        finally
        {
            _line.Release();
        }
    }

    public void Dispose()
    {
        _board?.Dispose();
        _line.Dispose();
    }

    private IRelayBoard? TryOpen()
    {
        try
        {
            IRelayBoard board = _boards.Open(_portName, _tuning.Channel, _tuning.CommandTimeout);
            DateTimeOffset now = _time.GetUtcNow();
            _traffic.Add(now, TrafficDirection.Outbound, $"opened {_portName}, board {board.Version}, relay {_tuning.Channel}");
            SetHealth(DeviceState.Healthy, Describe(board), now);
            return board;
        }
        catch (Exception exception) when (IsBoardFault(exception))
        {
            SetHealth(DeviceState.Unreachable, $"{_portName} cannot be opened: {exception.Message}", Health.LastContact);
            _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound, $"open {_portName} failed: {exception.Message}");
            return null;
        }
    }

    private string Describe(IRelayBoard board) => $"Relay board {board.Version} on {_portName}, relay {_tuning.Channel}.";

    private static bool IsBoardFault(Exception exception) =>
        exception is IOException or TimeoutException or UnauthorizedAccessException or InvalidOperationException or ArgumentException;

    private void SetHealth(DeviceState state, string detail, DateTimeOffset? lastContact) =>
        Volatile.Write(ref _health, new DeviceHealth(SourceId, state, detail, _time.GetUtcNow(), lastContact, IsRequired: true));
}
