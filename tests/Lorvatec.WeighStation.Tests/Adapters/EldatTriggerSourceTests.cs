/*
 * Drives the trigger source through an in-memory serial link, and checks the frame reader on its
 * own. The first test sends bytes the way a port delivers them, split into chunks and with leading
 * noise, and walks the listen stream one step at a time. Alive frames only change health, a
 * transmitter telegram becomes a trigger event, and an immediate repeat of it is held back. The
 * second test feeds the reader directly to show that it drops noise and keeps an unfinished frame
 * for the next feed.
 */
using Lorvatec.WeighStation.Adapters.Serial;
using Lorvatec.WeighStation.Adapters.Trigger;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.Tests.Adapters;

public sealed class EldatTriggerSourceTests
{
    /// <summary>
    /// These are captured telegram fixtures; the tests rely only on the payloads and hex asserted
    /// below.
    /// </summary>
    private static readonly byte[] Press = [0xA5, 0x08, 0x30, 0x00, 0xA1, 0xB2, 0xC3, 0x02, 0x0A, 0x0D];
    private static readonly byte[] OtherPress = [0xA5, 0x08, 0x30, 0x00, 0x00, 0x00, 0x42, 0x07, 0x0A, 0x0D];
    private static readonly byte[] Alive = [0xA5, 0x04, 0x1B, 0x00, 0x0A, 0x0D];

    [Fact]
    public async Task Telegrams_become_triggers_alive_frames_keep_health_and_repeats_are_suppressed()
    {
        var link = new InMemorySerialLink();
        var source = new EldatTriggerSource("remote-rx-1", new SerialSettings("memory", 57600), link, TimeProvider.System,
            EldatTriggerTuning.Default with { ReadTimeout = TimeSpan.FromMilliseconds(50) });
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await using var events = source.ListenAsync(stop.Token).GetAsyncEnumerator(stop.Token);

        // MoveNextAsync is started first, so listening, and with it the port reads, is running
        // before any byte is sent.
        var next = events.MoveNextAsync();
        // The alive frame arrives split over two chunks after two noise bytes, so the source has
        // to buffer a partial frame.
        link.Send(0x00, 0x13, Alive[0], Alive[1]);
        link.Send(Alive[2..]);
        await InMemorySerialLink.WaitUntilAsync(() => source.Health.State == DeviceState.Healthy);
        // An alive frame sets health but yields no event.
        Assert.False(next.IsCompleted);

        link.Send(Press);
        Assert.True(await next);
        Assert.Equal(InputKind.Trigger, events.Current.Kind);
        Assert.Equal("A1B2C3:2", events.Current.Payload);
        Assert.Equal(Convert.ToHexString(Press), events.Current.RawHex);

        // The same telegram again right away is suppressed, so the next event comes from
        // OtherPress.
        link.Send(Press);
        link.Send(OtherPress);
        Assert.True(await events.MoveNextAsync());
        Assert.Equal("000042:3", events.Current.Payload);
        Assert.Contains(source.RecentTraffic, entry => entry.Text.StartsWith("suppressed as repeat", StringComparison.Ordinal));
    }

    [Fact]
    public void The_reader_skips_noise_and_reports_other_well_framed_telegrams_as_unknown()
    {
        var reader = new EasywaveFrameReader();

        // Only the middle frame comes out, as Unknown, and the bytes before it are dropped. The
        // trailing three bytes equal Press[..3] and stay buffered, so feeding Press[3..] completes
        // a transmitter telegram.
        var telegrams = reader.Feed([0x11, 0xA5, 0x03, 0x01, 0x02, 0x03, 0xA5, 0x05, 0x44, 0x55, 0x66, 0x0A, 0x0D, 0xA5, 0x08, 0x30]);

        var unknown = Assert.Single(telegrams);
        Assert.Equal(EasywaveTelegramKind.Unknown, unknown.Kind);
        Assert.Equal("A5054455660A0D", unknown.Hex);
        var rest = Assert.Single(reader.Feed(Press[3..]));
        Assert.Equal(EasywaveTelegramKind.Transmitter, rest.Kind);
        Assert.Equal(0x02, rest.RawButtonByte);
    }
}
