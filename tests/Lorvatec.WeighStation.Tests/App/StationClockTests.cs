/*
 * Checks that the station clock turns UTC into the station zone's local time. It also checks that
 * a backward step of the system clock is flagged as uncertain until time has passed the latest
 * value seen.
 */
using Lorvatec.WeighStation.App.Station;

namespace Lorvatec.WeighStation.Tests.App;

public sealed class StationClockTests
{
    [Fact]
    public void Now_is_the_station_zones_local_day_and_a_step_back_is_uncertain_until_caught_up()
    {
        using var station = new TempStation();
        var time = new SteppingTime { UtcNow = new DateTimeOffset(2026, 12, 13, 23, 30, 0, TimeSpan.Zero) };
        var clock = new StationClock(time, station.Options);

        var now = clock.Now;
        // Half past eleven UTC at +1 hour is half past midnight on the next local day.
        Assert.Equal(new DateTime(2026, 12, 14, 0, 30, 0), now.DateTime);
        Assert.Equal(TimeSpan.FromHours(1), now.Offset);
        Assert.False(clock.IsUncertain);

        // A 30-minute step back makes the time uncertain; 31 minutes later it is one minute past
        // the highest time seen, and certain again.
        time.UtcNow = time.UtcNow.AddMinutes(-30);
        Assert.True(clock.IsUncertain);
        time.UtcNow = time.UtcNow.AddMinutes(31);
        Assert.False(clock.IsUncertain);
    }

    /// <summary>A system clock that can be set back, as a time sync does.</summary>
    private sealed class SteppingTime : TimeProvider
    {
        public DateTimeOffset UtcNow { get; set; }

        public override DateTimeOffset GetUtcNow() => UtcNow;
    }
}
