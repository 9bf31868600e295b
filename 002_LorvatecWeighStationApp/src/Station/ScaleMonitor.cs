using Lorvatec.WeighStation.App.Configuration;
using Lorvatec.WeighStation.Core.Model;
using Lorvatec.WeighStation.Core.Ports;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Lorvatec.WeighStation.App.Station;

/// <summary>
/// Keeps one question in front of the scale whenever somebody's eyes are on it.
/// </summary>
/// <remarks>
/// <para>
/// The surfaces need to show how heavy the truck on the platform is. This service watches the
/// number of surfaces that are actually looking at it and polls only while that number is above
/// nought. When the count drops to nought it goes quiet as soon as the next poll notices.
/// </para>
/// <para>
/// It also remembers what it last told the surfaces, so a reading that has not changed does not
/// become a message—a changing gross is the case the operator is watching.
/// </para>
/// </remarks>
public sealed class ScaleMonitor : BackgroundService
{
    private static readonly TimeSpan Heartbeat = TimeSpan.FromSeconds(3);

    // How long to wait between looks when nobody is watching. Two seconds is soon enough for the
    // first update once a surface joins.
    private static readonly TimeSpan Idle = TimeSpan.FromSeconds(2);

    private readonly IScale _scale;
    private readonly IStationNotifier _notifier;
    private readonly SurfaceAudience _audience;
    private readonly TimeProvider _time;
    private readonly ILogger<ScaleMonitor> _log;
    private readonly TimeSpan _interval;
    private readonly decimal _division;

    private ScaleReading? _current;
    private ScaleReading? _pushed;
    private DateTimeOffset _pushedAt;
    private bool _silent;

    public ScaleMonitor(IScale scale, IStationNotifier notifier, SurfaceAudience audience,
        TimeProvider time, IOptions<StationOptions> options, ILogger<ScaleMonitor> log)
    {
        // Only options is dereferenced here; the other dependencies are stored as given.
        ArgumentNullException.ThrowIfNull(options);
        _scale = scale;
        _notifier = notifier;
        _audience = audience;
        _time = time;
        _log = log;
        _interval = options.Value.Scale.LivePollInterval;
        _division = options.Value.Scale.Division;
    }

    /// <summary>What the scale last said, or null before its first answer.</summary>
    public ScaleReading? Current => Volatile.Read(ref _current);

    /// <summary>Asks the scale now, outside the schedule—the screens that have only just opened.</summary>
    public async Task<ScaleReading> ReadAsync(CancellationToken cancellationToken)
    {
        var reading = await TakeAsync(cancellationToken).ConfigureAwait(false);
        // The on-demand read updates Current but not _pushed, so the next scheduled poll still
        // compares against what was last sent to the surfaces.
        Volatile.Write(ref _current, reading);
        return reading;
    }

    /// <summary>Asks the scale once and passes on whatever it says.</summary>
    /// <remarks>
    /// <para>
    /// Public so that a test can look at the scale as often as it likes without waiting for the
    /// schedule.
    /// </para>
    /// <para>
    /// One answer is enough to replace what was seen before, and an unanswered question is still
    /// worth saying out loud: a scale that has stopped answering is the news, and a screen that is
    /// still showing a heavy truck on it is the wrong answer.
    /// </para>
    /// <para>
    /// What gets said to the surfaces is not every answer. What matters to an operator is that the
    /// gross has moved, that the scale's status or tare has turned, that the device has disappeared
    /// or come back, and—whatever else is going on—that the surfaces have not heard anything for a
    /// while, so a screen that missed a message cannot end up wrong.
    /// </para>
    /// </remarks>
    public async Task PollOnceAsync(CancellationToken cancellationToken)
    {
        var reading = await TakeAsync(cancellationToken).ConfigureAwait(false);
        Volatile.Write(ref _current, reading);

        if (WorthDrawing(reading))
        {
            await PushAsync(reading, cancellationToken).ConfigureAwait(false);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // The count is read once per pass, and the same value picks the delay, so a surface
            // that joins during the idle wait is picked up within two seconds.
            var watched = _audience.Count > 0;
            if (watched)
            {
                await PollOnceAsync(stoppingToken).ConfigureAwait(false);
            }

            try
            {
                // Delaying through the injected TimeProvider lets a test advance time instead of
                // waiting.
                await Task.Delay(watched ? _interval : Idle, _time, stoppingToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the delay is normal shutdown and ends the loop quietly.
                break;
            }
        }
    }

    private async Task<ScaleReading> TakeAsync(CancellationToken cancellationToken)
    {
        try
        {
            var sample = await _scale.ReadAsync(cancellationToken).ConfigureAwait(false);
            // _silent makes each stop and each recovery log only once, not on every poll while the
            // scale stays in that state.
            if (_silent)
            {
                _silent = false;
                _log.LogInformation("The scale is answering again");
            }

            return new ScaleReading(sample.Gross, sample.IndicatorTare, sample.Unit, sample.Status,
                sample.Origin, sample.At, Reachable: true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (!_silent)
            {
                _silent = true;
                _log.LogError(ex, "The scale stopped answering");
            }

            // A failed read becomes a reading of its own rather than an exception, so the screens
            // stop showing the last weight and see the disconnect instead. The change in Reachable
            // always makes it worth pushing.
            return new ScaleReading(0, 0, "kg", ScaleStatus.DeviceDisconnected, WeightOrigin.Manual,
                _time.GetUtcNow(), Reachable: false, Detail: ex.Message);
        }
    }

    /// <summary>
    /// Worth saying to the surfaces, or not.
    /// </summary>
    /// <remarks>
    /// A reading is worth saying when nothing has been said yet, when the gross moves by a whole
    /// division, when the scale's status, indicator tare or reachability changes in any way,
    /// and—failing all of those—every few seconds so that a surface that lost a message in a
    /// reconnect is never wrong for longer than that.
    /// </remarks>
    private bool WorthDrawing(ScaleReading reading)
    {
        var pushed = _pushed;
        if (pushed is null)
        {
            return true;
        }

        // Checked before the change tests, so even an unchanged reading goes out once three
        // seconds have passed since the last successful push; a surface that missed a message is
        // wrong for at most that long plus one poll interval.
        if (_time.GetUtcNow() - _pushedAt >= Heartbeat)
        {
            return true;
        }

        // Gross is compared with the last pushed reading, not the previous poll, so a slow drift
        // of half a division per poll still goes out on the second poll once the total reaches a
        // whole division. With a division of 20, moving from 1000 to 1019 is not news, but 1000 to
        // 1020 is.
        return pushed.Status != reading.Status
            || pushed.Reachable != reading.Reachable
            || pushed.IndicatorTare != reading.IndicatorTare
            || Math.Abs(pushed.Gross - reading.Gross) >= _division;
    }

    private async Task PushAsync(ScaleReading reading, CancellationToken cancellationToken)
    {
        try
        {
            await _notifier.ScaleReadingChangedAsync(reading, cancellationToken).ConfigureAwait(false);
            // Set only after a successful send, so a failed push leaves the gate comparing against
            // what the surfaces actually heard.
            _pushed = reading;
            _pushedAt = _time.GetUtcNow();
        }
        catch (Exception ex)
        {
            // Losing this one only means that _pushed keeps saying what the surfaces last heard,
            // so the next genuine change still clears the gate.
            _log.LogDebug(ex, "The surfaces could not be told about the live weight");
        }
    }
}
