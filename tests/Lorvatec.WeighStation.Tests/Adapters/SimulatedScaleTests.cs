/*
 * Checks the simulated scale on a fake clock. A placed load reads as unstable until enough time
 * has passed, after which captures are stable. With alibi memory each stable capture takes the
 * next reference. NextStatus forces the status of a single capture and then stops applying.
 */
using Lorvatec.WeighStation.Adapters.Simulation;
using Lorvatec.WeighStation.Core.Model;
using Microsoft.Extensions.Time.Testing;

namespace Lorvatec.WeighStation.Tests.Adapters;

public sealed class SimulatedScaleTests
{
    [Fact]
    public async Task A_load_settles_after_the_settle_time_and_only_a_stable_capture_is_stored_in_the_alibi_memory()
    {
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 12, 14, 8, 0, 0, TimeSpan.Zero));
        var scale = new SimulatedScale("scale", time, new SimulatedScaleOptions(AlibiMemory: true));

        scale.PlaceLoad(412.5m);
        // This capture comes right after the load is placed, so the load is still moving and no
        // alibi reference is taken.
        var moving = await scale.CaptureAsync(CancellationToken.None);
        // Two seconds on the fake clock is enough for the load to settle.
        time.Advance(TimeSpan.FromSeconds(2));
        var first = await scale.CaptureAsync(CancellationToken.None);
        var second = await scale.CaptureAsync(CancellationToken.None);

        Assert.Equal(ScaleStatus.Unstable, moving.Status);
        Assert.Null(moving.AlibiReference);
        Assert.Equal(ScaleStatus.Stable, first.Status);
        Assert.Equal(412.5m, first.Gross);
        Assert.Equal("00001-000001", first.AlibiReference);
        // Each stable capture takes the next counter, while the unstable capture used none.
        Assert.Equal("00001-000002", second.AlibiReference);
    }

    [Fact]
    public async Task Without_alibi_memory_a_capture_is_the_reading_and_a_forced_status_is_used_once()
    {
        var time = new FakeTimeProvider();
        var scale = new SimulatedScale("scale", time) { NextStatus = ScaleStatus.Overload };
        scale.PlaceLoad(100m);
        time.Advance(TimeSpan.FromSeconds(2));

        var forced = await scale.CaptureAsync(CancellationToken.None);
        var read = await scale.CaptureAsync(CancellationToken.None);

        Assert.Equal(ScaleStatus.Overload, forced.Status);
        // A forced Overload reports a gross of 0 rather than the load.
        Assert.Equal(0m, forced.Gross);
        Assert.Equal(ScaleStatus.Stable, read.Status);
        Assert.Null(read.AlibiReference);
        // Without alibi memory, the raw frame is the simulated read command followed by its
        // answer.
        Assert.Equal("REXT ST,GS,100.0,kg", read.RawFrame);
    }
}
