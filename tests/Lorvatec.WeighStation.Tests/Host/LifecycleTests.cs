/*
 * Runs a group through its later states over the HTTP API: pause and resume, review, a tare
 * correction, withdrawing one lift, then close, print and export. At each wrong step it checks the
 * refusal code. A second test advances the factory's fake clock to show that the background sweep
 * marks a long-open group Orphaned and that resume brings it back.
 */
using System.Net;

namespace Lorvatec.WeighStation.Tests.Host;

[Collection(HostCollection.Name)]
public sealed class LifecycleTests : IDisposable
{
    private readonly StationFactory _station = new();
    private readonly StationApi _api;

    public LifecycleTests() => _api = new StationApi(_station.CreateClient());

    public void Dispose() => _station.Dispose();

    private static string? State(System.Text.Json.JsonElement group) => group.GetProperty("state").GetString();

    [Fact]
    public async Task A_group_is_paused_resumed_reviewed_corrected_and_a_lift_withdrawn_then_printed_and_exported()
    {
        string number = await _api.OpenGroupAsync();
        string group = $"/api/groups/{number}";
        await _api.PostAsync($"{group}/tare", new { acquisition = "Entered", value = 40 });
        await _api.PressAsync(_station, number, 440m, read => read.GetProperty("acceptedCount").GetInt32() == 1);
        // With a tare of 40, the lifts of 440 and 450 net 400 and 410.
        await _api.PressAsync(_station, number, 450m, read => read.GetProperty("acceptedCount").GetInt32() == 2);

        Assert.Equal("Paused", State(await _api.PostAsync($"{group}/pause", new { reason = "Mittag" })));
        Assert.Equal("Weighing", State(await _api.PostAsync($"{group}/resume")));
        Assert.Equal("Review", State(await _api.PostAsync($"{group}/review")));

        var blank = await _api.PostAsync($"{group}/tare-correction", new { acquisition = "Entered", value = 30, reason = " " }, HttpStatusCode.Conflict);
        Assert.Equal("reason-required", blank.GetProperty("code").GetString());
        // A correction needs a real reason. With the tare at 30, the nets become 410 and 420.
        var corrected = await _api.PostAsync($"{group}/tare-correction", new { acquisition = "Entered", value = 30, note = "Korb", reason = "falscher Wagen" });
        Assert.Equal(30m, corrected.GetProperty("tare").GetProperty("value").GetDecimal());

        await _api.PostAsync($"{group}/weighings/9/discard", new { reason = "doppelt" }, HttpStatusCode.NotFound);
        Assert.Equal("reason-required", (await _api.PostAsync($"{group}/weighings/2/discard", new { reason = "" }, HttpStatusCode.Conflict)).GetProperty("code").GetString());
        // Withdrawing lift 2 leaves lift 1 alone: 440 minus 30 gives the 410.0 total, with one
        // lift accepted and one discarded.
        var withdrawn = await _api.PostAsync($"{group}/weighings/2/discard", new { reason = "doppelt" });
        Assert.Equal((1, 1, 410.0m), (withdrawn.GetProperty("acceptedCount").GetInt32(), withdrawn.GetProperty("discardedCount").GetInt32(), withdrawn.GetProperty("totalWeight").GetDecimal()));

        // Export is only allowed once the group is done.
        Assert.Equal("illegal-transition", (await _api.PostAsync($"{group}/export", new { sink = "erp" }, HttpStatusCode.Conflict)).GetProperty("code").GetString());
        Assert.Equal("Done", State((await _api.PostAsync($"{group}/close-and-print")).GetProperty("group")));
        Assert.Equal("illegal-transition", (await _api.PostAsync($"{group}/pause", new { reason = "x" }, HttpStatusCode.Conflict)).GetProperty("code").GetString());
        // A blank sink is a malformed request, answered with 400 rather than 409.
        await _api.PostAsync($"{group}/export", new { sink = " " }, HttpStatusCode.BadRequest);
        Assert.Equal("Done", State(await _api.PostAsync($"{group}/export", new { sink = "erp" })));
    }

    [Fact]
    public async Task A_group_open_longer_than_orphan_after_is_marked_orphaned_by_the_sweep_and_resumes()
    {
        string number = await _api.OpenGroupAsync();
        await _api.PostAsync($"/api/groups/{number}/tare", new { acquisition = "Entered", value = 40 });

        _station.Time.Advance(TimeSpan.FromHours(8));
        // Eight hours alone leave the group in Weighing. The short real wait gives the background
        // sweep time to run first, so an early mark would show.
        await Task.Delay(100);
        Assert.Equal("Weighing", State(await _api.GetAsync($"/api/groups/{number}")));
        // One minute past that, the sweep marks the group Orphaned.
        _station.Time.Advance(TimeSpan.FromMinutes(1));

        await StationFactory.EventuallyAsync(() => _api.GetAsync($"/api/groups/{number}"), group => State(group) == "Orphaned");
        Assert.Equal("Weighing", State(await _api.PostAsync($"/api/groups/{number}/resume")));
    }
}
