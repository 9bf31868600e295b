using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Lorvatec.WeighStation.App.Station;
using Lorvatec.WeighStation.Core.Identity;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;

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
        Task<HttpListenerContext> posted = receiver.GetContextAsync();
        using var station = new StationFactory($$"""{ "Station": { "Webhook": { "Url": "http://127.0.0.1:{{port}}/weighings" } } }""");
        var none = CancellationToken.None;

        Assert.True((await station.Get<RemoteService>().SaveAsync("A1B2C3", "Stapler 1", "", none)).IsAccepted);
        var weighing = station.Get<WeighingService>();
        var opened = await weighing.OpenGroupAsync(new OpenGroupRequest("a1b2c3"), none);
        GroupNumber number = opened.Group!.Number;
        Assert.Equal("A1-26511-001", number.ToString());

        station.Load(32.5m);
        station.Press("A1B2C3");
        await StationFactory.EventuallyAsync(() => weighing.FindAsync(number, none), group => group!.Tare is not null);
        station.Load(412.5m);
        station.Press("A1B2C3");
        var group = await StationFactory.EventuallyAsync(() => weighing.FindAsync(number, none), group => group!.AcceptedCount == 1);

        Assert.Equal(32.5m, group!.Tare.Value);
        Assert.Equal(380.0m, group.TotalWeight);
        var request = await posted.WaitAsync(TimeSpan.FromSeconds(10));
        using var body = await JsonDocument.ParseAsync(request.Request.InputStream);
        Assert.Equal("A1-26511-001", body.RootElement.GetProperty("groupNumber").GetString());
        Assert.Equal(380.0m, body.RootElement.GetProperty("net").GetDecimal());
        request.Response.Close();
    }

    [Fact]
    public async Task A_connected_surface_receives_the_live_weight()
    {
        using var station = new StationFactory();
        station.Get<Lorvatec.WeighStation.Adapters.Simulation.SimulatedScale>().PlaceLoad(125m);
        await using var surface = new HubConnectionBuilder()
            .WithUrl(new Uri(station.Server.BaseAddress, "hubs/station"), options =>
            {
                options.HttpMessageHandlerFactory = _ => station.Server.CreateHandler();
                options.Transports = HttpTransportType.LongPolling;
            })
            .Build();
        var reading = new TaskCompletionSource<JsonElement>();
        surface.On<JsonElement>("ScaleReadingChanged", value => reading.TrySetResult(value));
        await surface.StartAsync();

        for (int i = 0; i < 100 && !reading.Task.IsCompleted; i++)
        {
            station.Time.Advance(TimeSpan.FromSeconds(2));
            await Task.Delay(50);
        }

        var received = await reading.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(125m, received.GetProperty("gross").GetDecimal());
        Assert.Equal("Stable", received.GetProperty("status").GetString());
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
