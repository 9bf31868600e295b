/*
 * Tests the scanner command input over the in-memory link, with Answer playing the scanner's side
 * of the protocol. On start the input asks for the revision and waits up to HeartbeatTimeout. A
 * reply makes it Connected with the firmware in its detail, while silence makes it Degraded but
 * keeps it listening. Scan text is read around protocol frames, so a frame arriving inside a scan
 * is removed and the pieces are joined. Acknowledgements are accepted only while listening and go
 * out as beep and LED frames.
 */
using Lorvatec.WeighStation.Adapters.Command;
using Lorvatec.WeighStation.Adapters.Serial;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.Tests.Adapters;

public sealed class ScannerCommandInputTests
{
    /// <summary>
    /// These short timeouts let a silent scanner turn Degraded within the test, and the five-minute
    /// interval keeps a second heartbeat from starting meanwhile.
    /// </summary>
    private static readonly ScannerTuning Tuning = ScannerTuning.Default with
    {
        ReadTimeout = TimeSpan.FromMilliseconds(50),
        HeartbeatTimeout = TimeSpan.FromMilliseconds(200),
        HeartbeatInterval = TimeSpan.FromMinutes(5),
    };

    /// <summary>The scanner's side: the revision for REQUEST_REVISION, ACK for everything else.</summary>
    private static byte[]? Answer(byte[] frame) => frame[1] == SsiOpcode.RequestRevision
        ? SsiFrame.Build(SsiOpcode.ReplyRevision, "PAAGVS00-001-R00 \r"u8)
        : SsiFrame.Build(SsiOpcode.Ack);

    private static (InMemorySerialLink Link, ScannerCommandInput Scanner) Start(Func<byte[], byte[]?>? answer)
    {
        var link = new InMemorySerialLink { Answer = answer };
        return (link, new ScannerCommandInput("scanner-1", new SerialSettings("memory", 9600), link, TimeProvider.System, Tuning));
    }

    [Fact]
    public async Task The_revision_answer_sets_health_and_scans_arrive_with_and_without_terminator()
    {
        var (link, scanner) = Start(Answer);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await using var events = scanner.ListenAsync(stop.Token).GetAsyncEnumerator(stop.Token);

        var next = events.MoveNextAsync();
        await InMemorySerialLink.WaitUntilAsync(() => scanner.Health.State == DeviceState.Connected);
        Assert.Equal("DS3608, Firmware PAAGVS00-001-R00.", scanner.Health.Detail);

        // An ACK frame arrives in the middle of the scan text; the input strips it and joins "CLO"
        // and "SE" into one scan ended by CR LF.
        link.Send([.. "CLO"u8, .. SsiFrame.Build(SsiOpcode.Ack), .. "SE\r\n"u8]);
        Assert.True(await next);
        Assert.Equal(InputKind.Scan, events.Current.Kind);
        Assert.Equal("CLOSE", events.Current.Payload);

        // No terminator follows, yet the scan is still emitted whole.
        link.Send("4006381333931"u8.ToArray());
        Assert.True(await events.MoveNextAsync());
        Assert.Equal("4006381333931", events.Current.Payload);
    }

    [Fact]
    public async Task A_queued_acknowledgement_goes_out_as_beep_and_a_silent_scanner_is_degraded()
    {
        var (link, scanner) = Start(answer: null);
        // Before ListenAsync has opened the port, an acknowledgement is refused.
        Assert.False(await scanner.TryAcknowledgeAsync(CommandAcknowledgement.Accepted, CancellationToken.None));
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await using var events = scanner.ListenAsync(stop.Token).GetAsyncEnumerator(stop.Token);

        var next = events.MoveNextAsync();
        // With no answer the revision request times out after 200 ms and health becomes Degraded,
        // while the stream goes on.
        await InMemorySerialLink.WaitUntilAsync(() => scanner.Health.State == DeviceState.Degraded);
        // Once listening, the acknowledgement is accepted and written later, so the test polls for
        // the beep frame.
        Assert.True(await scanner.TryAcknowledgeAsync(CommandAcknowledgement.Refused, CancellationToken.None));

        await InMemorySerialLink.WaitUntilAsync(() => link.Written.Any(frame => frame[1] == SsiOpcode.Beep));
        byte[] beep = link.Written.First(frame => frame[1] == SsiOpcode.Beep);
        // A refusal beeps with the RefusedTone from the tuning.
        Assert.Equal(SsiFrame.Build(SsiOpcode.Beep, [Tuning.RefusedTone]), beep);
        await InMemorySerialLink.WaitUntilAsync(() => link.Written.Any(frame => frame[1] == SsiOpcode.LedOn));
        stop.Cancel();
        // A stop after startup ends the enumeration normally, so MoveNextAsync returns false.
        Assert.False(await next);
    }

    [Fact]
    public async Task A_stop_during_the_first_heartbeat_closes_the_port_and_refuses_acknowledgements()
    {
        var link = new InMemorySerialLink();
        var scanner = new ScannerCommandInput("scanner-1", new SerialSettings("memory", 9600), link, TimeProvider.System,
            Tuning with { HeartbeatTimeout = TimeSpan.FromSeconds(30) });
        using var stop = new CancellationTokenSource();
        await using var events = scanner.ListenAsync(stop.Token).GetAsyncEnumerator(stop.Token);

        var next = events.MoveNextAsync();
        await InMemorySerialLink.WaitUntilAsync(() => link.Written.Any(frame => frame[1] == SsiOpcode.RequestRevision));
        stop.Cancel();
        // A stop during that wait surfaces as OperationCanceledException instead of ending the
        // stream.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await next);
        // After that stop the port is closed, so acknowledgements are refused again.
        Assert.False(await scanner.TryAcknowledgeAsync(CommandAcknowledgement.Accepted, CancellationToken.None));
    }
}
