using Lorvatec.WeighStation.App.Configuration;
using Lorvatec.WeighStation.Core.Time;
using Microsoft.Extensions.Options;

namespace Lorvatec.WeighStation.App.Station;

/// <summary>
/// The station's clock on the injected <see cref="TimeProvider"/>, in the zone Station:TimeZone
/// names, so <c>Now.DateTime</c> is the station's local day and time.
/// </summary>
/// <remarks>
/// A clock that steps back (a time sync, a wrong BIOS clock) would make a later event look older
/// than an earlier one, so the time handed out last is remembered and the clock says it is
/// uncertain while it reads earlier than that.
/// </remarks>
public sealed class StationClock : IStationClock
{
    private readonly TimeProvider _time;
    private readonly object _sync = new();
    private DateTimeOffset _latest = DateTimeOffset.MinValue;

    public StationClock(TimeProvider time, IOptions<StationOptions> options)
    {
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(options);
        _time = time;
        Zone = TimeZoneInfo.FindSystemTimeZoneById(options.Value.TimeZone);
    }

    public TimeZoneInfo Zone { get; }

    public DateTimeOffset Now
    {
        get
        {
            DateTimeOffset now = _time.GetUtcNow();
            lock (_sync)
            {
                if (now > _latest)
                {
                    _latest = now;
                }
            }

            return TimeZoneInfo.ConvertTime(now, Zone);
        }
    }

    public bool IsUncertain
    {
        get
        {
            lock (_sync)
            {
                return _time.GetUtcNow() < _latest;
            }
        }
    }
}
