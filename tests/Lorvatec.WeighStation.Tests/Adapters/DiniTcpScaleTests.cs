/*
 * Exercises the TCP scale adapter against a local TcpPeer that plays the indicator. Each test arms
 * the peer with a completion check and a canned answer before calling the adapter, so the answer
 * is ready when the command arrives. It then checks both the command the adapter sent and the
 * sample it parsed from the answer.
 */
using Lorvatec.WeighStation.Adapters.Scale;
using Lorvatec.WeighStation.Core.Model;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.Tests.Adapters;

public sealed class DiniTcpScaleTests
{
    /// <summary>
    /// The peer counts a received command as whole once it ends in CR LF.
    /// </summary>
    private static bool Line(string received) => received.EndsWith("\r\n", StringComparison.Ordinal);

    [Fact]
    public async Task A_net_reading_under_the_indicators_tare_is_read_back_to_its_gross()
    {
        using var indicator = new TcpPeer();
        // The address "01" is put in front of the command, as the assertion on the sent text
        // shows.
        using var scale = new DiniTcpScale("scale", "127.0.0.1", indicator.Port, address: "01", alibiMemory: false, TimeProvider.System);

        Task<string> command = indicator.AnswerAsync(Line, "US,NT,380.0,PT,32.5,kg\r\n");
        WeightSample sample = await scale.ReadAsync(CancellationToken.None);

        Assert.Equal("01REXT\r\n", await command);
        Assert.Equal(ScaleStatus.Unstable, sample.Status);
        Assert.Equal(WeightOrigin.Net, sample.Origin);
        // The frame reports net 380.0 with a preset tare of 32.5, so the gross is rebuilt as 380.0
        // + 32.5 = 412.5.
        Assert.Equal(412.5m, sample.Gross);
        Assert.Equal(32.5m, sample.IndicatorTare);
        // RawFrame keeps the answer without its CR LF.
        Assert.Equal("US,NT,380.0,PT,32.5,kg", sample.RawFrame);
        Assert.Equal(DeviceState.Healthy, scale.Health.State);
    }

    [Fact]
    public async Task With_alibi_memory_a_capture_is_a_PID_and_yields_its_alibi_reference()
    {
        using var indicator = new TcpPeer();
        using var scale = new DiniTcpScale("scale", "127.0.0.1", indicator.Port, address: null, alibiMemory: true, TimeProvider.System);

        Task<string> command = indicator.AnswerAsync(Line, "ST,GS,412.5,kg,00001-000217\r\n");
        WeightSample sample = await scale.CaptureAsync(CancellationToken.None);

        Assert.Equal("PID\r\n", await command);
        Assert.Equal(ScaleStatus.Stable, sample.Status);
        Assert.Equal(WeightOrigin.Gross, sample.Origin);
        Assert.Equal(412.5m, sample.Gross);
        Assert.Equal("00001-000217", sample.AlibiReference);
    }

    [Fact]
    public async Task An_answer_that_cannot_be_read_throws_and_the_next_command_goes_on_a_new_connection()
    {
        using var indicator = new TcpPeer();
        using var scale = new DiniTcpScale("scale", "127.0.0.1", indicator.Port, address: null, alibiMemory: false, TimeProvider.System);

        Task<string> garbled = indicator.AnswerAsync(Line, "ST,GS,kg\r\n");
        // The answer has no weight field, so parsing fails with IOException. Awaiting garbled
        // afterwards makes sure the peer is done before it is armed again.
        await Assert.ThrowsAsync<IOException>(() => scale.ReadAsync(CancellationToken.None));
        await garbled;
        Task<string> clear = indicator.AnswerAsync(Line, "OK\r\n");
        // An OK answer to the clear-tare command yields true, which shows the adapter got through
        // again after the failed read.
        bool cleared = await scale.ClearTareAsync(CancellationToken.None);

        Assert.Equal("CLEAR\r\n", await clear);
        Assert.True(cleared);
    }
}
