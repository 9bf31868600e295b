namespace Lorvatec.WeighStation.Core.Time;

/// <summary>
/// The station's time: in its own zone, so the local day numbers the groups, and honest about a
/// clock that stepped back.
/// </summary>
public interface IStationClock
{
    /// <summary>The current time, offset to the station's zone.</summary>
    DateTimeOffset Now { get; }

    /// <summary>True while the clock reads earlier than a time it already handed out.</summary>
    bool IsUncertain { get; }

    TimeZoneInfo Zone { get; }
}
