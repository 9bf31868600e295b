namespace Lorvatec.WeighStation.App.Station;

/// <summary>
/// How many wall surfaces are open somewhere to be seen.
/// </summary>
/// <remarks>
/// Singleton. The hub's connection handler counts up when a surface connects and down when one
/// goes away; the <see cref="ScaleMonitor" /> reads the number and polls the scale only while it
/// is more than nought.
/// </remarks>
public sealed class SurfaceAudience
{
    /// <summary>
    /// Changed only through Interlocked, because joins and leaves can arrive on different threads
    /// at the same time as the monitor reads the count.
    /// </summary>
    private int _count;

    /// <summary>How many surfaces are connected right now.</summary>
    public int Count => Volatile.Read(ref _count);

    /// <summary>A surface has connected.</summary>
    public void Joined() => Interlocked.Increment(ref _count);

    /// <summary>A surface has gone. The hub calls this as often as it calls <see cref="Joined" />.</summary>
    public void Left() => Interlocked.Decrement(ref _count);
}
