/*
 * Tests the group repository over the SQLite event store, in a temporary station directory and on
 * a fake clock. Each Repository() call builds a fresh repository on the same files, so loading
 * through a new one shows what was stored rather than what one instance holds. Decisions from the
 * aggregate go through ExecuteAsync, which stores them and applies them to the group in memory,
 * and the tests compare that group with one read back. Group numbers come from counters kept per
 * prefix and per day that also move past numbers already stored.
 */
using Lorvatec.WeighStation.App.Persistence;
using Lorvatec.WeighStation.App.Station;
using Lorvatec.WeighStation.Core.Domain;
using Lorvatec.WeighStation.Core.Events;
using Lorvatec.WeighStation.Core.Identity;
using Lorvatec.WeighStation.Core.Model;
using Microsoft.Extensions.Time.Testing;

namespace Lorvatec.WeighStation.Tests.App;

public sealed class GroupRepositoryTests : IDisposable
{
    private static readonly DateOnly Day = new(2026, 12, 14);
    /// <summary>
    /// Each test instance gets its own directory, which is removed in Dispose.
    /// </summary>
    private readonly TempStation _station = new();
    private readonly FakeTimeProvider _time = new(new DateTimeOffset(2026, 12, 14, 7, 0, 0, TimeSpan.Zero));

    public void Dispose() => _station.Dispose();

    private GroupRepository Repository() =>
        new(new SqliteEventStore(_station.Paths, _station.Options, _time), new StationClock(_time, _station.Options));

    private async Task<WeighingGroupAggregate> OpenAsync(GroupRepository repository, GroupNumber? number = null)
    {
        // A number is taken from the counter only when none was passed, so a given number can
        // collide on purpose.
        number ??= await repository.NextNumberAsync("A1", Day, CancellationToken.None);
        // Open only builds the decision; repository.OpenAsync stores it and returns the group,
        // which is null-forgiven because these tests expect it to be stored.
        var decision = WeighingGroupAggregate.Open(Guid.CreateVersion7(), number.Value, "A1", "A1B2C3", "LS-4711",
            new Dictionary<string, string> { ["Kunde"] = "Nord" }, _time.GetUtcNow(), "station");
        return (await repository.OpenAsync(decision, CancellationToken.None))!;
    }

    [Fact]
    public async Task A_group_and_its_decisions_load_back_equal()
    {
        var repository = Repository();
        var group = await OpenAsync(repository);
        var at = _time.GetUtcNow();
        var none = CancellationToken.None;
        // ExecuteAsync stores each decision and applies it to group, so the next decision already
        // sees the tare.
        await repository.ExecuteAsync(group, group.CaptureTare(new TareContext(32.5m, TareSource.Entered, TareQuality.Entered, at, "station", "Rollwagen"), at, "station"), none);
        await repository.ExecuteAsync(group, group.RecordWeighing(WeighingSample(412.5m, ScaleStatus.Stable), "A1B2C3", 3, at), none);
        // This sample is unstable; comparing both Weighings and Rejections below covers wherever
        // the aggregate files it.
        await repository.ExecuteAsync(group, group.RecordWeighing(WeighingSample(399m, ScaleStatus.Unstable), "A1B2C3", null, at), none);
        await repository.ExecuteAsync(group, group.Pause("Pause", at, "station"), none);

        // A new repository can only read from storage.
        var loaded = (await Repository().LoadAsync(group.Number, none))!;

        // Fields is taken from loaded because a dictionary compares by reference inside record
        // equality; its value is checked by key on the next line.
        Assert.Equal(group.Snapshot() with { Fields = loaded.Fields }, loaded.Snapshot());
        Assert.Equal("Nord", loaded.Fields["Kunde"]);
        Assert.Equal(group.Weighings, loaded.Weighings);
        Assert.Equal(group.Rejections, loaded.Rejections);
        Assert.Equal(GroupState.Paused, loaded.State);
        // An unknown number loads as null rather than throwing.
        Assert.Null(await repository.LoadAsync(GroupNumber.Create("A1", Day, 99), none));
    }

    [Fact]
    public async Task A_second_group_under_a_taken_number_is_refused()
    {
        var repository = Repository();
        var first = await OpenAsync(repository);

        // Opening under a taken number throws, and the stored group stays the first one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => OpenAsync(repository, first.Number));
        Assert.Equal(first.Id, (await repository.LoadAsync(first.Number, CancellationToken.None))!.Id);
    }

    [Fact]
    public async Task Unfinished_groups_leave_out_finished_ones_and_recent_groups_come_newest_first()
    {
        var repository = Repository();
        var none = CancellationToken.None;
        var kept = await OpenAsync(repository);
        var discarded = await OpenAsync(repository);
        var newest = await OpenAsync(repository);
        // Discarding finishes a group, so it drops out of the unfinished list but still counts as
        // recent.
        await repository.ExecuteAsync(discarded, discarded.Discard("Fehlbedienung", _time.GetUtcNow(), "station"), none);

        var unfinished = await repository.LoadUnfinishedAsync(none);
        var recent = await repository.LoadRecentAsync(2, none);

        // Unfinished groups come oldest first.
        Assert.Equal([kept.Id, newest.Id], unfinished.Groups.Select(group => group.Id));
        Assert.Empty(unfinished.Unreadable);
        // Recent groups come newest first and are limited to 2, so kept drops out.
        Assert.Equal([newest.Id, discarded.Id], recent.Groups.Select(group => group.Id));
    }

    [Fact]
    public async Task Counters_go_on_after_a_reopen_and_above_a_number_already_stored()
    {
        var none = CancellationToken.None;
        // The first counter for a prefix and day is 001, and a new prefix or a new day starts
        // again at 1.
        Assert.Equal("A1-26511-001", (await Repository().NextNumberAsync("A1", Day, none)).ToString());
        // A fresh repository continues at 2, so the counter is stored and not held in memory.
        Assert.Equal(2, (await Repository().NextNumberAsync("A1", Day, none)).Counter);
        Assert.Equal(1, (await Repository().NextNumberAsync("B2", Day, none)).Counter);
        Assert.Equal(1, (await Repository().NextNumberAsync("A1", Day.AddDays(1), none)).Counter);

        // Storing a group under counter 40 moves the counter past it, to 41.
        await OpenAsync(Repository(), GroupNumber.Create("A1", Day, 40));

        Assert.Equal(41, (await Repository().NextNumberAsync("A1", Day, none)).Counter);
        var repository = Repository();
        // Eight concurrent requests on one repository all get distinct numbers.
        var counters = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => repository.NextNumberAsync("A1", Day, none)));
        Assert.Equal(8, counters.Distinct().Count());
    }

    /// <summary>
    /// These samples differ only in gross weight and scale status.
    /// </summary>
    private WeightSample WeighingSample(decimal gross, ScaleStatus status) =>
        new(gross, 0m, "kg", status, WeightOrigin.Gross, "00001-000001", _time.GetUtcNow(), null);
}
