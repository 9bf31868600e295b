/*
 * Runs the relay signal device against an in-memory relay board on a fake clock. SoundAsync
 * advances the clock in 50 ms steps while the signal plays, and the board stamps each switch with
 * the fake time, so tone lengths and gaps can be checked exactly. The last test makes the board
 * throw first on switching and then on opening. It checks that the device reports this as
 * Unreachable health and in its traffic log, rather than throwing.
 */
using Lorvatec.WeighStation.Adapters.Serial;
using Lorvatec.WeighStation.Adapters.Signal;
using Lorvatec.WeighStation.App.Configuration;
using Lorvatec.WeighStation.Core.Ports;
using Microsoft.Extensions.Time.Testing;

namespace Lorvatec.WeighStation.Tests.Adapters;

public sealed class RelaySignalDeviceTests
{
    /// <summary>
    /// Accepted sounds two tones and rejected sounds three; TonesFor maps each signal kind to its
    /// count.
    /// </summary>
    private static readonly SignalOptions Tones = new() { AcceptedTones = 2, RejectedTones = 3 };
    /// <summary>
    /// With a 150 ms short tone and a 250 ms gap, two accepted tones switch at 0, 150, 400 and 550
    /// ms. Channel 1 is the only relay the board accepts.
    /// </summary>
    private static readonly RelaySignalTuning Tuning = new(Channel: 1, ShortTone: TimeSpan.FromMilliseconds(150),
        LongTone: TimeSpan.FromMilliseconds(600), Gap: TimeSpan.FromMilliseconds(250), CommandTimeout: TimeSpan.FromSeconds(1), RingBufferSize: 50);

    private readonly FakeTimeProvider _time = new();

    [Fact]
    public async Task An_accepted_signal_closes_the_relay_for_short_tones_with_a_gap_between()
    {
        var board = new InMemoryRelayBoard(_time);
        var signal = new RelaySignalDevice("signal", "memory", Tuning, Tones.TonesFor, board, _time);

        var switches = await SoundAsync(signal, board, SignalKind.Accepted);

        // The second tone starts at 150 + 250 = 400 and ends 150 ms later, at 550.
        Assert.Equal([(true, 0), (false, 150), (true, 400), (false, 550)], switches);
        Assert.Equal(DeviceState.Healthy, signal.Health.State);
    }

    [Fact]
    public async Task A_rejected_signal_sounds_long_tones()
    {
        var board = new InMemoryRelayBoard(_time);
        var signal = new RelaySignalDevice("signal", "memory", Tuning, Tones.TonesFor, board, _time);

        var switches = await SoundAsync(signal, board, SignalKind.Rejected);

        Assert.Equal(6, switches.Count);
        // Three tones give six switches, and each on/off pair lies 600 ms apart, the long tone.
        Assert.All(switches.Chunk(2), tone => Assert.Equal(600, tone[1].At - tone[0].At));
    }

    [Fact]
    public async Task A_board_that_does_not_answer_or_cannot_be_opened_is_unreachable()
    {
        var board = new InMemoryRelayBoard(_time) { Silent = true };
        var signal = new RelaySignalDevice("signal", "memory", Tuning, Tones.TonesFor, board, _time);
        // Health is Healthy before any command has been sent.
        Assert.Equal(DeviceState.Healthy, signal.Health.State);

        // The Silent board throws on Set; the device records the failure instead of passing it on.
        await signal.SignalAsync(SignalKind.Accepted, CancellationToken.None);

        Assert.Equal(DeviceState.Unreachable, signal.Health.State);
        Assert.Contains(signal.RecentTraffic, entry => entry.Text.StartsWith("Accepted failed", StringComparison.Ordinal));
        // Missing makes Open throw, which gives a different health detail from a silent board.
        board.Missing = true;
        await signal.SignalAsync(SignalKind.Accepted, CancellationToken.None);
        Assert.Contains("cannot be opened", signal.Health.Detail);
    }

    /// <summary>Sounds a signal on the fake clock; each switch is (on, milliseconds since the first).</summary>
    private async Task<List<(bool On, long At)>> SoundAsync(RelaySignalDevice signal, InMemoryRelayBoard board, SignalKind kind)
    {
        // The sounding waits on the fake clock, so it only moves on when the loop advances time.
        // The 1 ms real delay lets its continuation run between steps.
        var sounding = signal.SignalAsync(kind, CancellationToken.None);
        while (!sounding.IsCompleted)
        {
            _time.Advance(TimeSpan.FromMilliseconds(50));
            await Task.Delay(1);
        }

        await sounding;
        // Times are taken relative to the first switch, so the result does not depend on where the
        // fake clock started.
        var first = board.Switches[0].At;
        return [.. board.Switches.Select(entry => (entry.On, (long)(entry.At - first).TotalMilliseconds))];
    }

    /// <summary>A relay board in memory on relay 1, recording each switch with the time it came.</summary>
    private sealed class InMemoryRelayBoard(TimeProvider time) : IRelayBoard, IRelayBoardFactory
    {
        public List<(bool On, DateTimeOffset At)> Switches { get; } = [];

        public bool Silent { get; init; }

        public bool Missing { get; set; }

        public string PortName => "memory";

        public string Version => "00000008";

        public IRelayBoard Open(string portName, int channel, TimeSpan commandTimeout) =>
            Missing ? throw new IOException("No such port.") : this;

        public void Set(int channel, bool on)
        {
            if (Silent)
            {
                throw new TimeoutException("The board did not answer within 1 s.");
            }

            // A switch on any other channel fails the test.
            Assert.Equal(1, channel);
            Switches.Add((on, time.GetUtcNow()));
        }

        /// <summary>
        /// Reports the state of the last switch, and false before any switch.
        /// </summary>
        public bool Read(int channel) => Switches.LastOrDefault().On;

        public void Dispose()
        {
        }
    }
}
