using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;

using Lorvatec.WeighStation.Adapters.Diagnostics;
using Lorvatec.WeighStation.Adapters.Serial;
using Lorvatec.WeighStation.Core.Model;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.Adapters.Command;

/// <summary>
/// Reads barcodes from a scanner speaking SSI on a serial link, and drives the scanner's beeper and
/// lamp from its busy loop.
///
/// * Inbound: the scanner already decodes; scans arrive as framed text on the link.
/// * Outbound: acknowledgements are queued and sent as BEEP and lamp commands between reads, and
///   REQUEST_REVISION is sent at the heartbeat interval to tell whether the scanner still answers.
///
/// One sequential loop does all of it, one request per line turn.
/// </summary>
public sealed class ScannerCommandInput : ICommandInput
{
    private readonly SerialSettings _settings;
    private readonly ISerialLinkFactory _links;
    private readonly TimeProvider _time;
    private readonly ScannerTuning _tuning;
    private readonly RawTrafficBuffer _traffic;

    // Volatile, not locked: sounding may come from another pipeline step at any time.
    // `_listening` is true while there is a link to sound on.
    private volatile bool _listening;
    /// <summary>
    /// Only the listen loop reads or writes this.
    /// </summary>
    private DateTimeOffset? _redUntil;

    // Written by the ListenAsync loop, read from health probes.
    private DeviceHealth _health;

    /// <summary>
    /// Only the listen loop reads the channel, through sending and dropping. Any thread may write
    /// to it.
    /// </summary>
    private readonly Channel<Acknowledgement> _acknowledgements =
        System.Threading.Channels.Channel.CreateUnbounded<Acknowledgement>(
            new UnboundedChannelOptions { SingleReader = true });

    public ScannerCommandInput(
        string sourceId,
        SerialSettings settings,
        ISerialLinkFactory links,
        TimeProvider time,
        ScannerTuning? tuning = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(links);
        ArgumentNullException.ThrowIfNull(time);

        SourceId = sourceId;
        _settings = settings;
        _links = links;
        _time = time;
        _tuning = tuning ?? ScannerTuning.Default;
        _traffic = new RawTrafficBuffer(_tuning.RingBufferSize);
        // Health starts as Unreachable until the first open attempt replaces it.
        _health = new DeviceHealth(sourceId, DeviceState.Unreachable, "Not started.", time.GetUtcNow(), null);
    }

    public string SourceId { get; }

    public DeviceHealth Health => Volatile.Read(ref _health);

    public IReadOnlyList<RawTraffic> RecentTraffic => _traffic.Snapshot();

    public async IAsyncEnumerable<InputEvent> ListenAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[512];

        while (!cancellationToken.IsCancellationRequested)
        {
            ISerialLink? link = TryOpen();
            if (link is null)
            {
                // open() fails while an application owns the port; the pipeline outlives any grabber.
                await SafeDelayAsync(_tuning.ReconnectDelay, cancellationToken).ConfigureAwait(false);
                continue;
            }

            var reader = new ScanFrameReader();
            var session = new HeartbeatState(openedAt: _time.GetUtcNow());

            // From here on, TryAcknowledgeAsync queues instead of refusing.
            _listening = true;

            try
            {
                // The result is not checked. A failed SCAN_ENABLE shows only on the traffic tape, and
                // the beat that follows decides health.
                _ = await TryCommandAsync(link, 0xE9, "SCAN_ENABLE", cancellationToken)
                    .ConfigureAwait(false);

                // Beating right away sets health from a real answer instead of leaving "Not started."
                // until the first interval has passed.
                await BeatAsync(link, session, cancellationToken).ConfigureAwait(false);

                while (!cancellationToken.IsCancellationRequested)
                {
                    List<InputEvent> events;
                    try
                    {
                        ValueTask<int> readTask = link.ReadAsync(buffer, _tuning.ReadTimeout, cancellationToken);
                        int count = await readTask.ConfigureAwait(false);

                        var received = buffer.AsSpan(0, count).ToArray().ToList();

                        // Queued acknowledgements go out first; whatever is heard meanwhile joins the read.
                        received.AddRange(
                            await SendQueuedAcknowledgementsAsync(link, cancellationToken).ConfigureAwait(false));

                        if (session.IsDue(_time.GetUtcNow(), _tuning.HeartbeatInterval))
                        {
                            received.AddRange(await BeatAsync(link, session, cancellationToken).ConfigureAwait(false));
                        }

                        // Turning the lamp off is a business decision, not an answer to a scan:
                        // it may open or close a turn of its own, so it goes through the same pipe.
                        received.AddRange(
                            await TurnOffRedWhenDueAsync(link, cancellationToken).ConfigureAwait(false));

                        // Replies and leftovers from the beep, beat and lamp turns pass through
                        // the same reader, so a scan heard during a turn is not lost.
                        events = Consume(reader, received.ToArray(), session);

                        // A turn that brought nothing closes a scan whose terminator never came.
                        if (received.Count == 0 && reader.HasPartialScan)
                        {
                            events.AddRange(Flush(reader, session));
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Shutting down.
                        break;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                    {
                        // A monitor or a cable pull is not our business. The app must keep running and reconnect.
                        SetHealth(DeviceState.Unreachable, _settings.PortName + " failed while reading: " + ex.Message, session.LastContact);
                        _traffic.Add(_time.GetUtcNow(), TrafficDirection.Inbound, "port lost: " + ex.Message);
                        break;
                    }

                    foreach (InputEvent scanned in events)
                    {
                        yield return scanned;
                    }
                }
            }
            finally
            {
                // The flag is cleared before the drain, so later acknowledgements are refused
                // instead of queued for a dead link. One that slips in between is left for the
                // next link, where the freshness check drops it if it has gone stale.
                _listening = false;
                // Acknowledgements still queued are dropped with this link, never carried over to
                // the next one.
                DropQueuedAcknowledgements();

                ValueTask closing = link.DisposeAsync();
                await closing.ConfigureAwait(false);
            }

            // This pause also comes after a port failure, so a lost port is not reopened in a
            // tight loop.
            await SafeDelayAsync(_tuning.ReconnectDelay, cancellationToken).ConfigureAwait(false);
        }
    }

    public Task<bool> TryAcknowledgeAsync(CommandAcknowledgement acknowledgement, CancellationToken cancellationToken)
    {
        DateTimeOffset now = _time.GetUtcNow();

        // Without an open port nothing can sound: report a failure, never a success that was not heard.
        if (!_listening)
        {
            _traffic.Add(now, TrafficDirection.Outbound, $"{acknowledgement} not sounded: no open port");
            return Task.FromResult(false);
        }

        var request = new Acknowledgement(acknowledgement, now);
        // TryWrite on an unbounded channel fails only once the writer has been completed, so true
        // here means queued, not sounded.
        bool queued = _acknowledgements.Writer.TryWrite(request);

        // The pipeline cannot correlate asynchronous device answers, so claiming success here would
        // lie about hardware we have precisely not spoken to; the promise collapses to the opportunity.
        // What the answers say is on the wire tape.
        return Task.FromResult(queued);
    }

    /// <summary>
    /// Sends the requests queued by <see cref="TryAcknowledgeAsync"/>, as far as the busy loop is
    /// open. Returns the bytes received along the way so the loop can read them as usual.
    /// </summary>
    private async Task<byte[]> SendQueuedAcknowledgementsAsync(ISerialLink link, CancellationToken cancellationToken)
    {
        var leftover = new List<byte>();

        while (_acknowledgements.Reader.TryRead(out Acknowledgement? acknowledgement))
        {
            TimeSpan age = _time.GetUtcNow() - acknowledgement.QueuedAt;
            // A stale acknowledgement is discarded rather than sounded late for a scan the
            // operator has moved past.
            if (age > _tuning.AcknowledgementFreshness)
            {
                _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound, $"{acknowledgement.Kind} verworfen, {age.TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} s alt");
                continue;
            }

            byte tone = acknowledgement.Kind == CommandAcknowledgement.Accepted
                ? _tuning.AcceptedTone
                : _tuning.RefusedTone;

            (SsiMessage? answer, byte[] heard) = await ExchangeAsync(
                    link, 0xE6, 0xD0, [tone],
                    cancellationToken)
                .ConfigureAwait(false);
            leftover.AddRange(heard);

            var answered = answer is not null;
            _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound, $"{acknowledgement.Kind}, BEEP {tone:X2}, {(answered ? "quittiert" : "keine Antwort")}");

            // A refusal also switches the lamp on (E7 with 2) and schedules it off. A second
            // refusal pushes the deadline further out.
            if (acknowledgement.Kind == CommandAcknowledgement.Refused)
            {
                (_, byte[] light) = await ExchangeAsync(
                        link, 0xE7, 0xD0, [2], cancellationToken)
                    .ConfigureAwait(false);
                leftover.AddRange(light);
                _redUntil = _time.GetUtcNow() + _tuning.RefusalLedDuration;
            }
        }

        return leftover.ToArray();
    }

    private async Task<byte[]> TurnOffRedWhenDueAsync(ISerialLink link, CancellationToken cancellationToken)
    {
        if (_redUntil is not { } until || _time.GetUtcNow() < until)
        {
            return [];
        }

        // The deadline is cleared before sending, so lamp-off is sent once even when the scanner
        // does not answer.
        _redUntil = null;

        (_, byte[] heard) = await ExchangeAsync(link, 0xE8, 0xD0, [2], cancellationToken).ConfigureAwait(false);
        return heard;
    }

    /// <summary>
    /// Refusals are immediate by intent: when the busy loop is gone there is no question left to
    /// answer, and a refusal producing its sound a minute later at the next station is exactly the
    /// surprise operators are there to avoid.
    /// </summary>
    private void DropQueuedAcknowledgements()
    {
        int dropped = 0;
        while (_acknowledgements.Reader.TryRead(out _))
        {
            dropped++;
        }

        if (dropped > 0)
        {
            _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound, $"{dropped} Quittierungen verworfen, der Port ist weg");
        }
    }

    private ISerialLink? TryOpen()
    {
        try
        {
            ISerialLink link = _links.Open(_settings);
            _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound, $"opened {_settings.PortName} at {_settings.BaudRate} Bd 8N1");
            return link;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            SetHealth(DeviceState.Unreachable, _settings.PortName + " cannot be opened: " + ex.Message, null);
            _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound, $"open {_settings.PortName} failed: {ex.Message}");
            return null;
        }
    }

    private List<InputEvent> Consume(ScanFrameReader reader, ReadOnlySpan<byte> bytes, HeartbeatState session)
    {
        var events = new List<InputEvent>();

        if (bytes.Length == 0)
        {
            UpdateHealth(session);
            return events;
        }

        foreach (string scan in reader.Feed(bytes))
        {
            events.Add(Register(scan, session, terminated: true));
        }

        UpdateHealth(session);
        return events;
    }

    /// <summary>
    /// A scan is normally terminated, but the terminator may be lost: silence then closes
    /// the frame.
    /// </summary>
    private List<InputEvent> Flush(ScanFrameReader reader, HeartbeatState session)
    {
        string? scan = reader.FlushIncomplete();
        if (scan is null)
        {
            return [];
        }

        var events = new List<InputEvent> { Register(scan, session, terminated: false) };
        UpdateHealth(session);
        return events;
    }

    private InputEvent Register(string scan, HeartbeatState session, bool terminated)
    {
        DateTimeOffset now = _time.GetUtcNow();
        // A scan also counts as contact and resets MissedAnswers, so a scanner that scans but
        // ignores REQUEST_REVISION still reports Connected.
        session.Answered(now);
        _traffic.Add(now, TrafficDirection.Inbound, terminated ? "scan: " + scan : "scan without terminator, closed by silence: " + scan);
        return new InputEvent(SourceId, InputKind.Scan, scan, now, Hex(scan));
    }

    private async Task<byte[]> BeatAsync(ISerialLink link, HeartbeatState session, CancellationToken cancellationToken)
    {
        DateTimeOffset now = _time.GetUtcNow();
        session.Asked(now);

        (SsiMessage? answer, byte[] heard) = await ExchangeAsync(
                link, 0xA3, 0xA4, [],
                cancellationToken)
            .ConfigureAwait(false);

        if (answer is { } message)
        {
            // Latin-1 maps each byte to exactly one char, so no byte of the reply is lost or
            // merged before trimming.
            string revision = FirstToken(Encoding.Latin1.GetString(message.Data));
            session.Answered(_time.GetUtcNow());
            session.Revision = revision;
            _traffic.Add(_time.GetUtcNow(), TrafficDirection.Inbound, "REPLY_REVISION: " + Convert.ToHexString(message.Data));
        }
        else
        {
            session.Missed();
            _traffic.Add(_time.GetUtcNow(), TrafficDirection.Inbound, "REQUEST_REVISION unanswered");
        }

        UpdateHealth(session);
        return heard;
    }

    /// <summary>
    /// One turn on the line: the request goes out and the answer is collected. ACK and NAK frames
    /// that are not the expected answer are skipped; any other frame and all remaining bytes are
    /// handed back for their own consumer. Timing out is not a failure of the port, only of this
    /// question.
    /// </summary>
    private async Task<(SsiMessage? Answer, byte[] Heard)> ExchangeAsync(
        ISerialLink link,
        byte opcode,
        byte expected,
        byte[] data,
        CancellationToken cancellationToken)
    {
        byte[] frame = SsiFrame.Build(opcode, data);
        var collected = new List<byte>(64);

        try
        {
            ValueTask write = link.WriteAsync(frame, cancellationToken);
            await write.ConfigureAwait(false);
            _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound, $"{opcode:X2}: {Convert.ToHexString(frame)}");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound, $"{opcode:X2} failed: {ex.Message}");
            return (null, []);
        }

        // Every exchange waits up to HeartbeatTimeout, BEEP and lamp commands included. Queued
        // acknowledgements therefore delay the next main read by up to that much each.
        DateTimeOffset deadline = _time.GetUtcNow() + _tuning.HeartbeatTimeout;
        var buffer = new byte[256];

        while (_time.GetUtcNow() < deadline)
        {
            int count;
            try
            {
                ValueTask<int> read = link.ReadAsync(buffer, _tuning.HeartbeatTimeout, cancellationToken);
                count = await read.ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                // Port lost: let the outer loop own the reconnect.
                return (null, collected.ToArray());
            }

            if (count == 0)
            {
                // A read that timed out with nothing is not an answer. Only the deadline ends the
                // wait.
                continue;
            }

            collected.AddRange(buffer.AsSpan(0, count).ToArray());

            int from = 0;
            while (SsiFrame.TryFind(collected.ToArray().AsSpan(from), out SsiMessage message, out int endsAt))
            {
                // A frame meant for another consumer stays in collected, so it goes back in Heard
                // and the loop reads it as usual; the search goes on past it.
                if (message.Opcode != expected && message.Opcode != 0xD0 && message.Opcode != 0xD1)
                {
                    from += endsAt;
                    continue;
                }

                // endsAt is taken as the index just past the frame, counted from where the search
                // began, so the frame starts FrameLength bytes before it. Example: a frame with 3
                // data bytes is 9 bytes long, and endsAt 12 removes indices 3 to 11.
                collected.RemoveRange(from + endsAt - FrameLength(message), FrameLength(message));

                if (message.Opcode == expected)
                {
                    return (message, collected.ToArray());
                }

                _traffic.Add(_time.GetUtcNow(), TrafficDirection.Inbound, $"skipped opcode {message.Opcode:X2} while waiting for {expected:X2}");
            }
        }

        return (null, collected.ToArray());
    }

    /// <summary>
    /// Four header bytes, the data, then two trailing bytes. An empty REQUEST_REVISION frame is 6
    /// bytes.
    /// </summary>
    private static int FrameLength(SsiMessage message) => 4 + message.Data.Length + 2;

    /// <summary>
    /// Sends a command without waiting for an answer. Returns whether the line took it, which only
    /// says the bytes left.
    /// </summary>
    private async Task<bool> TryCommandAsync(ISerialLink link, byte opcode, string label, CancellationToken cancellationToken, byte[]? data = null)
    {
        byte[] frame = SsiFrame.Build(opcode, data ?? []);

        try
        {
            ValueTask write = link.WriteAsync(frame, cancellationToken);
            await write.ConfigureAwait(false);
            _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound, label + ": " + Convert.ToHexString(frame));
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound, label + " failed: " + ex.Message);
            return false;
        }
    }

    private void UpdateHealth(HeartbeatState session)
    {
        if (session.LastContact is null)
        {
            // No contact yet means Degraded, not Unreachable: the port is open and scans are still
            // read.
            SetHealth(DeviceState.Degraded, _settings.PortName + " open, no answer to REQUEST_REVISION yet. Scans are read regardless.", null);
            return;
        }

        // Health stays Connected until MissedHeartbeatsBeforeUnreachable beats in a row go
        // unanswered. Any answer or scan resets the count.
        if (session.MissedAnswers < _tuning.MissedHeartbeatsBeforeUnreachable)
        {
            SetHealth(DeviceState.Connected, session.Revision is null ? null : ScannerModels.Describe(session.Revision), session.LastContact);
            return;
        }

        // Example: last contact 12.34 s ago gives "nothing heard for 12.3 s". The invariant
        // culture keeps the decimal point independent of the machine's locale.
        TimeSpan silent = _time.GetUtcNow() - session.LastContact.Value;
        string seconds = silent.TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        SetHealth(DeviceState.Unreachable, $"{session.MissedAnswers} unanswered questions, nothing heard for {seconds} s.", session.LastContact);
    }

    private void SetHealth(DeviceState state, string? detail, DateTimeOffset? lastContact)
    {
        Volatile.Write(ref _health, new DeviceHealth(SourceId, state, detail, _time.GetUtcNow(), lastContact));
    }

    /// <summary>
    /// Latin-1 turns each char back into one byte. Example: "A1" gives "4131".
    /// </summary>
    private static string Hex(string scan) => Convert.ToHexString(Encoding.Latin1.GetBytes(scan));

    /// <summary>
    /// The revision reply may carry padding or a neighbouring answer: keep the first token of the
    /// leading printable text only.
    /// </summary>
    private static string FirstToken(string revision)
    {
        // Keeps the printable ASCII run 0x20 to 0x7E up to the first other character. Example:
        // "AB12 X\r..." gives "AB12 X", and then "AB12".
        string line = new string(revision.TakeWhile(c => c >= 0x20 && c < 0x7F).ToArray());
        string[] tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // No tokens means the run was empty or all spaces, and the result is then empty.
        return tokens.Length == 0 ? line.Trim() : tokens[0];
    }

    private async Task SafeDelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(delay, _time, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Shutting down.
        }
    }

    private sealed record Acknowledgement(CommandAcknowledgement Kind, DateTimeOffset QueuedAt);

    /// <summary>Heartbeat bookkeeping of one open link, driven by the loop rather than by timers.</summary>
    private sealed class HeartbeatState
    {
        private DateTimeOffset _lastAsked;

        public HeartbeatState(DateTimeOffset openedAt) => _lastAsked = openedAt;

        public DateTimeOffset? LastContact { get; private set; }

        public int MissedAnswers { get; private set; }

        public string? Revision { get; set; }

        /// <summary>
        /// The first beat right after opening calls Asked, so openedAt only matters until that beat
        /// runs.
        /// </summary>
        public bool IsDue(DateTimeOffset now, TimeSpan interval) => now - _lastAsked >= interval;

        public void Asked(DateTimeOffset now) => _lastAsked = now;

        public void Answered(DateTimeOffset now)
        {
            LastContact = now;
            MissedAnswers = 0;
        }

        public void Missed() => MissedAnswers++;
    }
}
