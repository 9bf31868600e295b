/*
 * Starts whole stations with changed settings and checks the parts behind the API. These are the
 * services taken from the host's container, the webhook sent after a lift, the SignalR hub
 * messages, the network scale and printer drivers, and the startup checks that refuse bad settings
 * or a non-loopback binding.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Lorvatec.WeighStation.Adapters.Printer;
using Lorvatec.WeighStation.Adapters.Simulation;
using Lorvatec.WeighStation.App.Station;
using Lorvatec.WeighStation.Core.Identity;
using Lorvatec.WeighStation.Core.Ports;
using Lorvatec.WeighStation.Tests.Adapters;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Options;

namespace Lorvatec.WeighStation.Tests.Host;

[Collection(HostCollection.Name)]
public sealed class StationHostTests
{
    [Fact]
    public async Task Two_presses_of_a_remote_take_the_tare_and_a_lift_and_the_webhook_hears_the_lift()
    {
        int port = FreePort();
        using var receiver = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        receiver.Start();
        // The listener waits for a request before the station starts, so the webhook post cannot
        // arrive unheard.
        Task<HttpListenerContext> posted = receiver.GetContextAsync();
        // The JSON overrides only the webhook URL, pointing it at the local listener.
        using var station = new StationFactory($$"""{ "Station": { "Webhook": { "Url": "http://127.0.0.1:{{port}}/weighings" } } }""");
        var none = CancellationToken.None;

        Assert.True((await station.Get<RemoteService>().SaveAsync("A1B2C3", "Stapler 1", "", none)).IsAccepted);
        var weighing = station.Get<WeighingService>();
        // Opening with the lowercase serial works, and the station's first group gets counter 001.
        var opened = await weighing.OpenGroupAsync(new OpenGroupRequest("a1b2c3"), none);
        GroupNumber number = opened.Group!.Number;
        Assert.Equal("A1-26511-001", number.ToString());

        // There is no tare yet, so the first press takes 32.5 as tare and the second records the
        // lift.
        station.Load(32.5m);
        station.Press("A1B2C3");
        await StationFactory.EventuallyAsync(() => weighing.FindAsync(number, none), group => group!.Tare is not null);
        station.Load(412.5m);
        station.Press("A1B2C3");
        var group = await StationFactory.EventuallyAsync(() => weighing.FindAsync(number, none), group => group!.AcceptedCount == 1);

        Assert.Equal(32.5m, group!.Tare.Value);
        Assert.Equal(380.0m, group.TotalWeight);
        // The webhook carries the group number and the net: 412.5 minus 32.5.
        var request = await posted.WaitAsync(TimeSpan.FromSeconds(10));
        using var body = await JsonDocument.ParseAsync(request.Request.InputStream);
        Assert.Equal("A1-26511-001", body.RootElement.GetProperty("groupNumber").GetString());
        Assert.Equal(380.0m, body.RootElement.GetProperty("net").GetDecimal());
        request.Response.Close();
    }

    [Fact]
    public async Task Surfaces_hear_the_live_weight_technicians_the_refusals_and_the_asking_panel_its_scan()
    {
        using var station = new StationFactory();
        station.Get<SimulatedScale>().PlaceLoad(125m);
        // The client reaches the hub through the test server's handler. Long polling is used
        // because it needs only ordinary HTTP requests, which that handler carries.
        await using var surface = new HubConnectionBuilder()
            .WithUrl(new Uri(station.Server.BaseAddress, "hubs/station"), options =>
            {
                options.HttpMessageHandlerFactory = _ => station.Server.CreateHandler();
                options.Transports = HttpTransportType.LongPolling;
            })
            .Build();
        // TrySetResult keeps only the first message of each kind, so repeated readings do no harm.
        var reading = new TaskCompletionSource<JsonElement>();
        var refused = new TaskCompletionSource<JsonElement>();
        var scanned = new TaskCompletionSource<JsonElement>();
        surface.On<JsonElement>("ScaleReadingChanged", value => reading.TrySetResult(value));
        surface.On<JsonElement>("TriggerRefused", value => refused.TrySetResult(value));
        surface.On<JsonElement>("CodeScanned", value => scanned.TrySetResult(value));
        await surface.StartAsync();
        // Joining the technicians brings refusals to this client, and ExpectScan makes the next
        // scan come here.
        await surface.InvokeAsync("JoinTechnicians");
        await surface.InvokeAsync("ExpectScan");

        // Fake time is advanced in two-second steps with short real waits until the first reading
        // arrives or 100 tries pass.
        for (int i = 0; i < 100 && !reading.Task.IsCompleted; i++)
        {
            station.Time.Advance(TimeSpan.FromSeconds(2));
            await Task.Delay(50);
        }

        var received = await reading.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(125m, received.GetProperty("gross").GetDecimal());
        Assert.Equal("Stable", received.GetProperty("status").GetString());

        // 0000FF has no bound group, so its press is refused with remote-not-bound.
        station.Press("0000FF");
        Assert.Equal("remote-not-bound", (await refused.Task.WaitAsync(TimeSpan.FromSeconds(5))).GetProperty("code").GetString());
        station.Get<SimulatedCommandInput>().Scan("4006381333931");
        Assert.Equal("4006381333931", (await scanned.Task.WaitAsync(TimeSpan.FromSeconds(5))).GetProperty("content").GetString());
    }

    [Fact]
    public async Task On_the_dini_tcp_and_zebra_tcp_drivers_the_live_weight_comes_from_the_indicator()
    {
        using var indicator = new TcpPeer();
        using var printer = new TcpPeer();
        using var station = new StationFactory($$"""
            { "Station": { "Scale": { "Driver": "dini-tcp", "Endpoint": "127.0.0.1", "Port": {{indicator.Port}} },
                           "Printer": { "Driver": "zebra-tcp", "Endpoint": "127.0.0.1", "Port": {{printer.Port}} } } }
            """);
        var api = new StationApi(station.CreateClient());

        // The fake indicator waits for a line ending in a newline, then answers with a reading of
        // 412.5 kg.
        Task<string> asked = indicator.AnswerAsync(received => received.EndsWith('\n'), "ST,GS,412.5,kg\r\n");
        var reading = await api.GetAsync("/api/scale");

        // Reading the scale over the API sent this request line to the indicator.
        Assert.Equal("REXT\r\n", await asked);
        Assert.Equal(412.5m, reading.GetProperty("gross").GetDecimal());
        Assert.IsType<ZebraTcpPrinter>(station.Get<ILabelPrinter>());
    }

    [Fact]
    public void A_bad_setting_or_a_binding_outside_loopback_stops_the_start()
    {
        using (var invalid = new StationFactory("""{ "Station": { "StationId": "toolong!", "OrphanAfter": "00:00:00" } }"""))
        {
            // Resolving Services builds the host, which fails validation and names both bad
            // settings in one message.
            var failure = Assert.Throws<OptionsValidationException>(() => invalid.Services);
            Assert.Contains("Station:StationId 'toolong!'", failure.Message);
            Assert.Contains("Station:OrphanAfter", failure.Message);
        }

        using var open = new StationFactory("""{ "urls": "http://0.0.0.0:5080" }""");
        // Binding to every interface instead of loopback stops the start with its own message.
        Assert.StartsWith("'urls' binds to 'http://0.0.0.0:5080'", Assert.Throws<InvalidOperationException>(() => open.Services).Message);
    }

    private static int FreePort()
    {
        // Port 0 makes the system pick a free port, and disposing the probe releases it for the
        // listener.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
