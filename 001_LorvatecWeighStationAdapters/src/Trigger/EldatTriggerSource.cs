using System.Globalization;
using System.Runtime.CompilerServices;
using Lorvatec.WeighStation.Adapters.Diagnostics;
using Lorvatec.WeighStation.Adapters.Serial;
using Lorvatec.WeighStation.Core.Model;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.Adapters.Trigger;

/// <summary>
/// Source of weighing triggers on the ELDAT EasyWave RS receiver
/// <c>SSE10X10</c>.
/// </summary>
/// <remarks>
/// <para>
/// Telegrams are read from the serial link and decoded by
/// <see cref="EasywaveFrameReader"/>. Every transmitter telegram that carries a
/// trigger becomes one <see cref="InputKind.Trigger"/> event, unless the same
/// serial number was accepted within the configured duplicate window; such a
/// repeat is only recorded in the traffic buffer.
/// </para>
/// <para>
/// Health follows the received frames: while the port is open and no frame has
/// arrived yet the device is waiting, after a frame it is healthy, and once the
/// silence exceeds the alive timeout it is faulted. A port that cannot be
/// opened or is lost while reading is reported and reopened after a delay.
/// </para>
/// </remarks>
public sealed class EldatTriggerSource : ITriggerSource
{
    private readonly SerialSettings _settings;
    private readonly ISerialLinkFactory _links;
    private readonly TimeProvider _time;
    private readonly EldatTriggerTuning _tuning;
    private readonly RawTrafficBuffer _traffic;

    private DeviceHealth _health;
    /// <summary>
    /// Keys compare without regard to case, so serial numbers that differ only in hex letter case
    /// count as the same transmitter. Entries are never removed, so the map grows by one entry per
    /// distinct transmitter.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastAccepted = new(StringComparer.OrdinalIgnoreCase);

    public EldatTriggerSource(
        string sourceId,
        SerialSettings settings,
        ISerialLinkFactory links,
        TimeProvider time,
        EldatTriggerTuning? tuning = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(links);
        ArgumentNullException.ThrowIfNull(time);

        SourceId = sourceId;
        _settings = settings;
        _links = links;
        _time = time;
        _tuning = tuning ?? EldatTriggerTuning.Default;
        _traffic = new RawTrafficBuffer(_tuning.RingBufferSize);
        // Health starts as faulted until ListenAsync opens the port.
        _health = new DeviceHealth(sourceId, DeviceState.Faulted, "Not started.", time.GetUtcNow(), null, false);
    }

    public string SourceId { get; }

    /// <summary>Point-in-time health snapshot; safe to call from any thread.</summary>
    public DeviceHealth Health => Volatile.Read(ref _health);

    /// <summary>The most recently recorded traffic.</summary>
    public IReadOnlyList<RawTraffic> RecentTraffic => _traffic.Snapshot();

    public async IAsyncEnumerable<InputEvent> ListenAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The buffer is reused for every read and every reconnect. Only the first read bytes are
        // handed on, and the reader is expected to keep partial frames between calls.
        var buffer = new byte[256];

        while (!cancellationToken.IsCancellationRequested)
        {
            var link = TryOpen();
            if (link is null)
            {
                await SafeDelayAsync(_tuning.ReconnectDelay, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // A fresh reader per opened link discards any half-received frame from the previous
            // connection.
            var reader = new EasywaveFrameReader();
            var openedAt = _time.GetUtcNow();
            DateTimeOffset? lastFrameAt = null;
            SetHealth(DeviceState.Degraded, _settings.PortName + " open, waiting for the first frame.", null);

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    int read;
                    List<InputEvent> events;
                    try
                    {
                        read = await link.ReadAsync(buffer, _tuning.ReadTimeout, cancellationToken)
                            .ConfigureAwait(false);
                        // Consume runs inside the try so a decoding failure of the listed kinds
                        // also counts as a lost port. The yield stays outside, because C# forbids
                        // yield return inside a try that has a catch.
                        events = Consume(reader, buffer.AsSpan(0, read), openedAt, ref lastFrameAt);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation ends the inner loop. The outer loop then stops because the
                        // token is set, after the link is disposed and the delay returns
                        // immediately.
                        break;
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
                    {
                        // Disconnect or unplug: report and reopen instead of dying.
                        SetHealth(
                            DeviceState.Faulted,
                            _settings.PortName + " failed while reading: " + exception.Message,
                            lastFrameAt);
                        _traffic.Add(_time.GetUtcNow(), TrafficDirection.Inbound, "port lost: " + exception.Message);
                        break;
                    }

                    foreach (var inputEvent in events)
                    {
                        yield return inputEvent;
                    }
                }
            }
            finally
            {
                await link.DisposeAsync().ConfigureAwait(false);
            }

            // Waiting before reopening also follows a lost port, so an unplugged device is retried
            // every ReconnectDelay and not in a tight loop.
            await SafeDelayAsync(_tuning.ReconnectDelay, cancellationToken).ConfigureAwait(false);
        }
    }

    private ISerialLink? TryOpen()
    {
        try
        {
            var link = _links.Open(_settings);
            _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound, $"opened {_settings.PortName} at {_settings.BaudRate} Bd 8N1");
            return link;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // "Port not there / busy" is a normal device state, not an error.
            SetHealth(DeviceState.Faulted, _settings.PortName + " cannot be opened: " + exception.Message, null);
            _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound, "open " + _settings.PortName + " failed: " + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Turns the telegrams in <paramref name="bytes"/> into events and refreshes
    /// the health snapshot as a side effect of receiving them.
    /// </summary>
    private List<InputEvent> Consume(
        EasywaveFrameReader reader,
        ReadOnlySpan<byte> bytes,
        DateTimeOffset openedAt,
        ref DateTimeOffset? lastFrameAt)
    {
        var events = new List<InputEvent>();
        // All telegrams in one read share a single timestamp. Two presses from the same serial
        // number in one chunk are 0 ms apart, so the second is suppressed whenever DuplicateWindow
        // is above zero.
        var now = _time.GetUtcNow();

        foreach (var telegram in reader.Feed(bytes))
        {
            lastFrameAt = now;
            _traffic.Add(now, TrafficDirection.Inbound, telegram.Kind + ": " + telegram.Hex);

            // Every frame counts as contact for health, but only transmitter telegrams that carry
            // a trigger can become events.
            if (telegram.Kind is not EasywaveTelegramKind.Transmitter
                || telegram.Trigger is not { } trigger)
            {
                continue;
            }

            if (IsRepeat(trigger, now))
            {
                // A repeat leaves no event and appears only in the traffic buffer.
                _traffic.Add(now, TrafficDirection.Inbound,
                    $"suppressed as repeat inside {_tuning.DuplicateWindow.TotalMilliseconds:0} ms: {trigger.ToPayload()}");
                continue;
            }

            // The time is stored only when a press is accepted, so suppressed repeats do not
            // extend the window. With a 500 ms window, presses at 0, 300 and 600 ms give events at
            // 0 and 600 ms.
            _lastAccepted[trigger.SerialNumber] = now;
            events.Add(new InputEvent(SourceId, InputKind.Trigger, trigger.ToPayload(), now, telegram.Hex));
        }

        // Health is only re-evaluated when a read returns. A read that returns nothing after
        // ReadTimeout still passes through here, which is how a silent device reaches the faulted
        // state.
        UpdateHealthFrom(lastFrameAt, openedAt, now);
        return events;
    }

    /// <summary>
    /// True when the same serial number was accepted within the duplicate window.
    /// </summary>
    private bool IsRepeat(RemoteTrigger trigger, DateTimeOffset now) =>
        _lastAccepted.TryGetValue(trigger.SerialNumber, out var lastAt)
        && now - lastAt < _tuning.DuplicateWindow;

    private void UpdateHealthFrom(DateTimeOffset? lastFrameAt, DateTimeOffset openedAt, DateTimeOffset now)
    {
        // Before the first frame the silence is measured from the moment the port was opened. A
        // link that stays quiet from the start therefore turns faulted after AliveTimeout instead
        // of waiting forever.
        var contact = lastFrameAt ?? openedAt;
        var silence = now - contact;

        if (silence <= _tuning.AliveTimeout)
        {
            SetHealth(
                lastFrameAt is null ? DeviceState.Degraded : DeviceState.Healthy,
                lastFrameAt is null ? _settings.PortName + " open, waiting for the first frame." : null,
                lastFrameAt);
            return;
        }

        // The invariant culture keeps the decimal point independent of the machine locale, for
        // example "2.5".
        var seconds = silence.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture);
        SetHealth(
            DeviceState.Faulted,
            lastFrameAt is null
                ? $"No frame for {seconds} s, since {_settings.PortName} was opened. Expected one every 2 s."
                : $"No frame for {seconds} s, expected one every 2 s.",
            lastFrameAt);
    }

    /// <summary>
    /// Each call swaps in a whole new snapshot, so readers of Health never see a mix of old and new
    /// fields.
    /// </summary>
    private void SetHealth(DeviceState state, string? detail, DateTimeOffset? lastContact) =>
        Volatile.Write(
            ref _health,
            new DeviceHealth(SourceId, state, detail, _time.GetUtcNow(), lastContact, Inhibited: false));

    private async Task SafeDelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            // The delay runs on the injected TimeProvider, so a test clock can advance reconnect
            // waits.
            await Task.Delay(delay, _time, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Shutdown while waiting to reopen; the loop condition ends it.
        }
    }
}
