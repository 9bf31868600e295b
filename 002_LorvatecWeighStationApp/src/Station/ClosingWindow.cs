namespace Lorvatec.WeighStation.App.Station;

/// <summary>
/// The closing card last scanned, until the next press of a group's remote answers it: that press
/// closes the group instead of weighing (ADR 0040).
/// </summary>
public sealed class ClosingWindow
{
    private readonly object _sync = new();
    private ClosingIntent? _intent;

    /// <summary>The armed intent, or null when no card waits.</summary>
    public ClosingIntent? Intent
    {
        get { lock (_sync) { return _intent; } }
    }

    /// <summary>A later card replaces an earlier one.</summary>
    public void Arm(ClosingIntent intent)
    {
        lock (_sync) { _intent = intent; }
    }

    public void Disarm()
    {
        lock (_sync) { _intent = null; }
    }
}
