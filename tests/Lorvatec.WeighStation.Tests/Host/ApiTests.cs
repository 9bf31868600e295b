/*
 * Drives a whole station over its HTTP API through StationApi. Each test gets a fresh
 * StationFactory, disposed afterwards, and uses the simulator routes to load the scale, press
 * remote buttons and scan codes. Work started by a press or a scan finishes in the background, so
 * the tests poll with EventuallyAsync instead of reading the answer at once. The tests cover the
 * group life cycle end to end, status and refusal codes, remote registration, configuration
 * writes, device reports, and a scale whose tare clear fails like a dropped socket.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Lorvatec.WeighStation.Adapters.Simulation;
using Lorvatec.WeighStation.Core.Model;
using Lorvatec.WeighStation.Core.Ports;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvatec.WeighStation.Tests.Host;

/// <summary>
/// Tests in the same xUnit collection never run in parallel, so these host tests run one at a time.
/// </summary>
[Collection(HostCollection.Name)]
public sealed class ApiTests : IDisposable
{
    private readonly StationFactory _station = new();
    private readonly StationApi _api;

    public ApiTests() => _api = new StationApi(_station.CreateClient());

    public void Dispose() => _station.Dispose();

    [Fact]
    public async Task A_group_is_opened_tared_weighed_by_a_press_closed_printed_and_read_back()
    {
        string number = await _api.OpenGroupAsync();
        // Four containers set up the average read later: 380 net divided by 4 gives 95.
        await _api.PutAsync($"/api/groups/{number}/container-count", new { count = 4 });
        var tared = await _api.PostAsync($"/api/groups/{number}/tare", new { acquisition = "Entered", value = 32.5, note = "Rollwagen" });
        Assert.Equal("Weighing", tared.GetProperty("state").GetString());
        // The answer appends the acquisition to the note in parentheses.
        Assert.Equal("Rollwagen (entered)", tared.GetProperty("tare").GetProperty("note").GetString());

        // PressAsync loads 412.5 on the scale and presses button 1. With the 32.5 tare already
        // entered, this press is a lift.
        await _api.PressAsync(_station, number, 412.5m, group => group.GetProperty("acceptedCount").GetInt32() == 1);
        // The label only exists after closing, so the API answers 409 with group-not-closed.
        var conflict = await _api.GetAsync($"/api/groups/{number}/label", HttpStatusCode.Conflict);
        Assert.Equal("group-not-closed", conflict.GetProperty("code").GetString());
        var live = await _api.GetAsync("/api/groups/live");
        Assert.Equal(number, Assert.Single(live.EnumerateArray()).GetProperty("number").GetString());

        var printed = await _api.PostAsync($"/api/groups/{number}/close-and-print");
        Assert.Equal("Done", printed.GetProperty("group").GetProperty("state").GetString());
        Assert.Equal("Healthy", printed.GetProperty("health").GetProperty("state").GetString());
        // A done group leaves the live list.
        Assert.Empty((await _api.GetAsync("/api/groups/live")).EnumerateArray());

        var group = await _api.GetAsync($"/api/groups/{number}");
        // 412.5 gross minus the 32.5 tare gives 380.0.
        Assert.Equal(380.0m, group.GetProperty("totalWeight").GetDecimal());
        Assert.Equal(95.0m, group.GetProperty("averagePerContainer").GetDecimal());
        var label = await _api.GetAsync($"/api/groups/{number}/label");
        Assert.Contains(number, label.GetProperty("zpl").GetString());
        Assert.NotEmpty(label.GetProperty("png").GetBytesFromBase64());
        // Printing also writes one label file under labels-out in the data root, and its text
        // carries the formatted total.
        string file = Assert.Single(Directory.GetFiles(Path.Combine(_station.DataRoot, "labels-out")));
        Assert.Contains("380.0 kg", await File.ReadAllTextAsync(file));
        var recent = await _api.GetAsync("/api/groups?limit=5");
        Assert.Equal("Done", Assert.Single(recent.EnumerateArray()).GetProperty("state").GetString());
    }

    [Fact]
    public async Task A_closing_card_and_the_next_press_close_and_print_and_a_continue_card_carries_the_tare()
    {
        string number = await _api.OpenGroupAsync();
        // No tare was entered, so the first press takes the 32.5 on the scale as tare and moves
        // the group to Weighing.
        await _api.PressAsync(_station, number, 32.5m, group => group.GetProperty("state").GetString() == "Weighing");
        await _api.PressAsync(_station, number, 412.5m, group => group.GetProperty("acceptedCount").GetInt32() == 1);

        await _api.PostAsync("/api/simulator/scanner/scan", new { content = "CLOSE-CONTINUE" }, HttpStatusCode.NoContent);
        // Waiting for the scanner to log the card as Accepted makes sure the card is handled
        // before the next press, which it then applies to.
        await StationFactory.EventuallyAsync(() => _api.GetAsync("/api/devices/scanner-1"),
            scanner => scanner.GetProperty("recentTraffic").EnumerateArray().Any(entry => entry.GetProperty("text").GetString()!.StartsWith("Accepted")));
        // With the card armed, this press closes and prints the group instead of recording another
        // lift.
        await _api.PostAsync("/api/simulator/remotes/A1B2C3/press/1", expected: HttpStatusCode.NoContent);

        await StationFactory.EventuallyAsync(() => _api.GetAsync($"/api/groups/{number}"), group => group.GetProperty("state").GetString() == "Done");
        // The continue part of the card opens a new group, found as the live group whose number
        // differs from the old one.
        var next = await StationFactory.EventuallyAsync(() => _api.GetAsync("/api/groups/live"),
            live => live.EnumerateArray().Any(group => group.GetProperty("number").GetString() != number));
        var carried = next.EnumerateArray().Single(group => group.GetProperty("number").GetString() != number);
        Assert.Equal("Weighing", carried.GetProperty("state").GetString());
        // The new group starts in Weighing with the old tare of 32.5, marked as Copied.
        Assert.Equal("Copied", carried.GetProperty("tare").GetProperty("source").GetString());
        Assert.Equal(32.5m, carried.GetProperty("tare").GetProperty("value").GetDecimal());
        Assert.Single(Directory.GetFiles(Path.Combine(_station.DataRoot, "labels-out")));
    }

    [Fact]
    public async Task Unknown_malformed_and_refused_requests_answer_404_400_and_409_with_the_code()
    {
        await _api.GetAsync("/api/groups/A1-26511-999", HttpStatusCode.NotFound);
        await _api.PostAsync("/api/groups/A1-26511-999/close", expected: HttpStatusCode.NotFound);
        // A path that does not parse as a group number is a bad request rather than not found, and
        // so are a limit of zero and button 9.
        await _api.GetAsync("/api/groups/not-a-number", HttpStatusCode.BadRequest);
        await _api.GetAsync("/api/groups?limit=0", HttpStatusCode.BadRequest);
        await _api.PostAsync("/api/simulator/remotes/A1B2C3/press/9", expected: HttpStatusCode.BadRequest);

        string number = await _api.OpenGroupAsync();
        // Tares the group so that close reaches the check for an accepted lift.
        await _api.PostAsync($"/api/groups/{number}/tare", new { acquisition = "Weighed" });
        Assert.Equal("no-accepted-weighing", (await _api.PostAsync($"/api/groups/{number}/close", expected: HttpStatusCode.Conflict)).GetProperty("code").GetString());
        Assert.Equal("reason-required", (await _api.PostAsync($"/api/groups/{number}/discard", new { reason = "" }, HttpStatusCode.Conflict)).GetProperty("code").GetString());
        // A1B2C3 is already bound to the open group, FFFFFF is well formed but never registered,
        // and XYZ is not a valid serial at all.
        Assert.Equal("remote-already-bound", (await _api.PostAsync("/api/groups", new { remoteSerial = "A1B2C3" }, HttpStatusCode.Conflict)).GetProperty("code").GetString());
        Assert.Equal("remote-not-registered", (await _api.PostAsync("/api/groups", new { remoteSerial = "FFFFFF" }, HttpStatusCode.Conflict)).GetProperty("code").GetString());
        Assert.Equal("value-out-of-range", (await _api.PostAsync("/api/groups", new { remoteSerial = "XYZ" }, HttpStatusCode.Conflict)).GetProperty("code").GetString());

        var discarded = await _api.PostAsync($"/api/groups/{number}/discard", new { reason = "Fehlbedienung" });
        Assert.Equal("Discarded", discarded.GetProperty("state").GetString());
        Assert.Empty((await _api.GetAsync("/api/groups/live")).EnumerateArray());
    }

    [Fact]
    public async Task A_waiting_group_binds_the_first_registered_remote_that_presses()
    {
        await _api.PutAsync("/api/remotes", new { serialNumber = "A1B2C3", name = "Stapler 1", note = "" }, HttpStatusCode.NoContent);
        // Opening with no remote makes a group that waits for the first registered remote to
        // press.
        var waiting = await _api.PostAsync("/api/groups", new { remoteSerial = (string?)null, reference = "LS-4711" });
        string number = waiting.GetProperty("number").GetString()!;
        // Only one group may wait at a time, so a second open without a remote is refused.
        Assert.Equal("group-waiting-for-remote", (await _api.PostAsync("/api/groups", new { }, HttpStatusCode.Conflict)).GetProperty("code").GetString());

        // 0000FF is not registered, so its press binds nothing. The lowercase press of the
        // registered A1B2C3 on button 2 binds it.
        await _api.PostAsync("/api/simulator/remotes/0000FF/press/1", expected: HttpStatusCode.NoContent);
        await _api.PostAsync("/api/simulator/remotes/a1b2c3/press/2", expected: HttpStatusCode.NoContent);

        var bound = await StationFactory.EventuallyAsync(() => _api.GetAsync($"/api/groups/{number}"),
            group => group.GetProperty("boundRemoteId").ValueKind == JsonValueKind.String);
        Assert.Equal("A1B2C3", bound.GetProperty("boundRemoteId").GetString());
        // Binding does not tare, so the group stays Prepared.
        Assert.Equal("Prepared", bound.GetProperty("state").GetString());
    }

    [Fact]
    public async Task Remotes_are_registered_listed_switched_off_and_deleted()
    {
        // Registered in lowercase, the serial is stored and listed in uppercase.
        await _api.PutAsync("/api/remotes", new { serialNumber = "a1b2c3", name = "Stapler 1", note = "gelb" }, HttpStatusCode.NoContent);
        // A press from an unregistered remote is only heard: it shows in the heard list and after
        // the registered ones in the full list.
        await _api.PostAsync("/api/simulator/remotes/0000C1/press/3", expected: HttpStatusCode.NoContent);
        await StationFactory.EventuallyAsync(() => _api.GetAsync("/api/remotes/heard"), heard => heard.GetArrayLength() == 1);

        var listed = await _api.GetAsync("/api/remotes");
        Assert.Equal(["A1B2C3", "0000C1"], listed.EnumerateArray().Select(remote => remote.GetProperty("serialNumber").GetString()));
        await _api.PutAsync("/api/remotes/A1B2C3/enabled", new { enabled = false }, HttpStatusCode.NoContent);
        Assert.Equal("remote-disabled", (await _api.PostAsync("/api/groups", new { remoteSerial = "A1B2C3" }, HttpStatusCode.Conflict)).GetProperty("code").GetString());
        // Names are compared regardless of case, so "stapler 1" clashes with "Stapler 1".
        Assert.Equal("name-taken", (await _api.PutAsync("/api/remotes", new { serialNumber = "0000C1", name = "stapler 1", note = "" }, HttpStatusCode.Conflict)).GetProperty("code").GetString());

        await _api.SendAsync(HttpMethod.Delete, "/api/remotes/A1B2C3", HttpStatusCode.NoContent);
        // Deleting a remote that is no longer registered answers 409.
        await _api.SendAsync(HttpMethod.Delete, "/api/remotes/A1B2C3", HttpStatusCode.Conflict);
        // Only the heard 0000C1 is left, and it was never registered.
        Assert.All((await _api.GetAsync("/api/remotes")).EnumerateArray(), remote => Assert.False(remote.GetProperty("registered").GetBoolean()));
    }

    [Fact]
    public async Task The_configuration_shows_current_values_and_writes_only_known_valid_changes()
    {
        var modules = await _api.GetAsync("/api/configuration");
        // The first module holds the Station settings, and the value shown is the current
        // StationId, A1.
        var station = modules.EnumerateArray().First().GetProperty("settings").EnumerateArray()
            .Single(setting => setting.GetProperty("setting").GetProperty("key").GetString() == "Station:StationId");
        Assert.Equal("A1", station.GetProperty("value").GetString());
        string file = Path.Combine(_station.DataRoot, "station.json");

        // Unknown keys and invalid values are refused with 400 and nothing is written, so
        // station.json does not exist yet.
        var unknown = await _api.PutAsync("/api/configuration", new { changes = new Dictionary<string, string?> { ["Station:Colour"] = "red" } }, HttpStatusCode.BadRequest);
        Assert.Contains("Station:Colour", unknown.GetProperty("errors")[0].GetString());
        await _api.PutAsync("/api/configuration", new { changes = new Dictionary<string, string?> { ["Station:StationId"] = "toolong!" } }, HttpStatusCode.BadRequest);
        Assert.False(File.Exists(file));

        // Keys match regardless of case, and the file gets the canonical spelling, as the read
        // below shows.
        await _api.PutAsync("/api/configuration", new { changes = new Dictionary<string, string?> { ["station:displayname"] = "Waage Nord", ["Station:Scale:Port"] = "8082" } });
        // A null value removes the key from the file instead of writing null.
        await _api.PutAsync("/api/configuration", new { changes = new Dictionary<string, string?> { ["Station:Scale:Port"] = null } });

        using var written = JsonDocument.Parse(await File.ReadAllTextAsync(file));
        Assert.Equal("Waage Nord", written.RootElement.GetProperty("Station").GetProperty("DisplayName").GetString());
        Assert.False(written.RootElement.GetProperty("Station").GetProperty("Scale").TryGetProperty("Port", out _));
    }

    [Fact]
    public async Task The_scale_and_the_devices_report_through_their_routes()
    {
        await _api.PostAsync("/api/simulator/scale/load", new { gross = 250.5 }, HttpStatusCode.NoContent);
        await _api.PutAsync("/api/simulator/scale/indicator-tare", new { value = 20.0 }, HttpStatusCode.NoContent);
        var reading = await _api.GetAsync("/api/scale");
        // No fake time passes after the load, so the reading has not settled yet. PressAsync
        // advances two seconds before it presses.
        Assert.Equal("Unstable", reading.GetProperty("status").GetString());
        // The indicator tare set through the simulator is reported with the reading.
        Assert.Equal(20.0m, reading.GetProperty("indicatorTare").GetDecimal());

        var devices = await _api.GetAsync("/api/devices");
        Assert.Equal(["scale", "remote-rx-1", "scanner-1", "printer", "signal"],
            devices.EnumerateArray().Select(health => health.GetProperty("sourceId").GetString()));
        var scale = await _api.GetAsync("/api/devices/scale");
        // The scale's traffic log records the placed load in its first entry.
        Assert.Contains("250.5 kg placed", scale.GetProperty("recentTraffic")[0].GetProperty("text").GetString());
        await _api.GetAsync("/api/devices/nothing", HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task A_group_opens_when_a_network_indicator_drops_the_socket_on_clear()
    {
        // ConfigureTestServices swaps the scale for one whose tare clear throws like a reset
        // network connection. The wrapped SimulatedScale still serves everything else.
        using var station = _station.WithWebHostBuilder(builder => builder.ConfigureTestServices(services =>
            services.AddSingleton<IScale>(provider => new SocketDroppingScale(provider.GetRequiredService<SimulatedScale>()))));
        var api = new StationApi(station.CreateClient());

        string number = await api.OpenGroupAsync();
        // Opening still succeeds and the group is live, so a failed clear does not stop the open.
        Assert.Equal(number, Assert.Single((await api.GetAsync("/api/groups/live")).EnumerateArray()).GetProperty("number").GetString());
    }

    /// <summary>The simulated scale, except that CLEAR fails the way a dropped network connection does.</summary>
    private sealed class SocketDroppingScale(SimulatedScale scale) : IScale
    {
        public string SourceId => scale.SourceId;

        public DeviceHealth Health => scale.Health;

        public IReadOnlyList<RawTraffic> RecentTraffic => scale.RecentTraffic;

        public Task<WeightSample> ReadAsync(CancellationToken cancellationToken) => scale.ReadAsync(cancellationToken);

        public Task<WeightSample> CaptureAsync(CancellationToken cancellationToken) => scale.CaptureAsync(cancellationToken);

        /// <summary>
        /// ConnectionReset is the error a peer that drops the socket produces.
        /// </summary>
        public Task<bool> ClearTareAsync(CancellationToken cancellationToken) => throw new SocketException((int)SocketError.ConnectionReset);
    }
}
