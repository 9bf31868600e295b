/*
 * Tests the remote service over a store in a temporary station directory, a registry of heard
 * remotes, and a station clock on fake time. Serial numbers are accepted in any case and stored
 * upper-case. Names are trimmed and must be unique regardless of case. Failures come back as
 * rejections carrying a code rather than as exceptions. The list merges stored registrations with
 * the remotes the registry has heard.
 */
using Lorvatec.WeighStation.App.Persistence;
using Lorvatec.WeighStation.App.Station;
using Lorvatec.WeighStation.Core.Model;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;

namespace Lorvatec.WeighStation.Tests.App;

public sealed class RemoteServiceTests : IDisposable
{
    private readonly TempStation _station = new();
    private readonly RemoteRegistry _heard = new();
    private readonly RemoteService _service;
    private readonly RemoteStore _store;

    public RemoteServiceTests()
    {
        _store = new RemoteStore(_station.Paths, _station.Options);
        var clock = new StationClock(new FakeTimeProvider(new DateTimeOffset(2026, 12, 14, 7, 0, 0, TimeSpan.Zero)), _station.Options);
        // The service shares the registry with the test, so presses recorded here show up in its
        // list.
        _service = new RemoteService(_store, _heard, clock, NullLogger<RemoteService>.Instance);
    }

    public void Dispose() => _station.Dispose();

    [Fact]
    public async Task Register_rename_disable_and_delete_a_remote()
    {
        var none = CancellationToken.None;
        // The serial is lower case and the name has spaces around it; both are normalised when
        // stored.
        Assert.True((await _service.SaveAsync("a1b2c3", " Stapler 1 ", "gelb", none)).IsAccepted);
        // Saving a known serial again updates its name and colour instead of adding a second
        // remote.
        Assert.True((await _service.SaveAsync("A1B2C3", "Stapler Nord", "rot", none)).IsAccepted);
        Assert.True((await _service.SetEnabledAsync("a1b2c3", false, none)).IsAccepted);

        var stored = Assert.Single(await _store.ListAsync(none));
        // The registration time is the fake clock's UTC time shown at the station's +1 hour
        // offset.
        Assert.Equal(new RegisteredRemote("A1B2C3", "Stapler Nord", false,
            new DateTimeOffset(2026, 12, 14, 8, 0, 0, TimeSpan.FromHours(1)), "rot"), stored);

        Assert.True((await _service.DeleteAsync("A1B2C3", none)).IsAccepted);
        Assert.Null(await _store.FindAsync("A1B2C3", none));
    }

    [Fact]
    public async Task A_taken_name_an_unknown_serial_and_a_malformed_serial_are_refused()
    {
        var none = CancellationToken.None;
        await _service.SaveAsync("A1B2C3", "Stapler 1", "", none);

        // Names clash regardless of case.
        Assert.Equal("name-taken", (await _service.SaveAsync("D4E5F6", "stapler 1", "", none)).Rejection?.Code);
        Assert.Equal("remote-not-registered", (await _service.SetEnabledAsync("D4E5F6", true, none)).Rejection?.Code);
        Assert.Equal("remote-not-registered", (await _service.DeleteAsync("D4E5F6", none)).Rejection?.Code);
        // Unlike the six-character hex serials above, XYZ is refused as invalid.
        Assert.Equal("invalid-remote", (await _service.SaveAsync("XYZ", "Stapler 2", "", none)).Rejection?.Code);
        // A name that is blank after trimming is refused as missing.
        Assert.Equal("name-required", (await _service.SaveAsync("D4E5F6", " ", "", none)).Rejection?.Code);
    }

    [Fact]
    public async Task The_list_shows_registered_remotes_by_name_then_the_ones_only_heard()
    {
        var none = CancellationToken.None;
        await _service.SaveAsync("00000B", "Beta", "", none);
        await _service.SaveAsync("00000A", "Alpha", "", none);
        var at = new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.Zero);
        // Presses are counted per serial regardless of case, two for 00000B, and the later press
        // sets its last button to 1.
        _heard.Record(new RemoteTrigger("00000b", 2), at);
        _heard.Record(new RemoteTrigger("00000B", 1), at.AddSeconds(5));
        _heard.Record(new RemoteTrigger("0000C1", 0), at);
        _heard.Record(new RemoteTrigger("0000C2", 3), at.AddMinutes(1));

        var list = await _service.ListAsync(none);

        // Registered remotes sort by name, Alpha before Beta; heard-only remotes follow, most
        // recently heard first.
        Assert.Equal(["00000A", "00000B", "0000C2", "0000C1"], list.Select(remote => remote.SerialNumber));
        // A registered remote that was never heard shows 0 presses.
        Assert.Equal(0, list[0].Presses);
        Assert.Equal((2, 1, true), (list[1].Presses, list[1].LastButton, list[1].Registered));
        Assert.False(list[2].Registered);
        Assert.Null(list[2].Name);
    }
}
