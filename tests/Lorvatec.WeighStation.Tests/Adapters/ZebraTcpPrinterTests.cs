/*
 * Tests the printer adapter against a TcpPeer. Printing sends the ZPL text as it is, and a health
 * check sends the host status query and reads the three-line answer. A port with nothing listening
 * makes printing throw IOException and marks health Unreachable.
 */
using Lorvatec.WeighStation.Adapters.Printer;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.Tests.Adapters;

public sealed class ZebraTcpPrinterTests
{
    /// <summary>
    /// This host status answer has a placeholder {0}: the tests fill it with 0 for a ready printer
    /// and with 1 for one whose detail must say paper out.
    /// </summary>
    private const string HostStatus =
        "\u0002030,{0},0,1218,000,0,0,0,000,0,0,0\u0003\r\n\u0002000,0,0,0,0,2,6,0,00000000,1,000\u0003\r\n\u00021234,0\u0003\r\n";

    [Fact]
    public async Task A_label_goes_to_the_printer_as_its_ZPL()
    {
        using var printer = new TcpPeer();
        var adapter = new ZebraTcpPrinter("printer", "127.0.0.1", printer.Port, TimeProvider.System);

        // A predicate that never matches means the printer only receives and answers nothing.
        Task<string> received = printer.AnswerAsync(_ => false, string.Empty);
        await adapter.PrintAsync("^XA^FDÜbergabe^FS^XZ", CancellationToken.None);

        // The non-ASCII letter arrives unchanged, so the text is sent in an encoding the peer
        // reads back the same way.
        Assert.Equal("^XA^FDÜbergabe^FS^XZ", await received);
    }

    [Fact]
    public async Task A_host_status_with_paper_out_is_not_healthy_and_says_so()
    {
        using var printer = new TcpPeer();
        var adapter = new ZebraTcpPrinter("printer", "127.0.0.1", printer.Port, TimeProvider.System);

        Task<string> ready = printer.AnswerAsync(query => query == "~HS", string.Format(HostStatus, 0));
        DeviceHealth before = await adapter.CheckHealthAsync(CancellationToken.None);
        // Each health check arms the peer again, so each query is answered once.
        Task<string> paperOut = printer.AnswerAsync(query => query == "~HS", string.Format(HostStatus, 1));
        DeviceHealth after = await adapter.CheckHealthAsync(CancellationToken.None);

        Assert.Equal("~HS", await ready);
        await paperOut;
        Assert.Equal(DeviceState.Healthy, before.State);
        Assert.NotEqual(DeviceState.Healthy, after.State);
        Assert.Contains("paper out", after.Detail);
    }

    [Fact]
    public async Task A_printer_that_cannot_be_reached_throws_an_IOException()
    {
        int closedPort;
        // The peer is disposed at once, which leaves a port number that nothing listens on.
        using (var gone = new TcpPeer())
        {
            closedPort = gone.Port;
        }

        var adapter = new ZebraTcpPrinter("printer", "127.0.0.1", closedPort, TimeProvider.System);

        await Assert.ThrowsAsync<IOException>(() => adapter.PrintAsync("^XA^XZ", CancellationToken.None));
        Assert.Equal(DeviceState.Unreachable, adapter.Health.State);
    }
}
