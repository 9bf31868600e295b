namespace Lorvatec.WeighStation.Adapters.Command;

/// <summary>Timing, heartbeat, tone and ring buffer parameters for the SSI scanner.</summary>
/// <param name="AcceptedTone">The BEEP code sounded for an accepted command.</param>
/// <param name="RefusedTone">The BEEP code sounded for a refused one, with the red lamp.</param>
/// <param name="AcknowledgementFreshness">An acknowledgement older than this is dropped, not sounded late.</param>
/// <param name="MissedHeartbeatsBeforeUnreachable">Unanswered REQUEST_REVISIONs in a row before the scanner counts as gone.</param>
public sealed record ScannerTuning(
    TimeSpan ReadTimeout,
    TimeSpan ReconnectDelay,
    TimeSpan HeartbeatInterval,
    TimeSpan HeartbeatTimeout,
    int MissedHeartbeatsBeforeUnreachable,
    TimeSpan AcknowledgementFreshness,
    TimeSpan RefusalLedDuration,
    byte AcceptedTone,
    byte RefusedTone,
    int RingBufferSize)
{
    /// <summary>
    /// One shared instance; override single values with a with-expression copy.
    /// </summary>
    public static ScannerTuning Default { get; } = new(
        ReadTimeout: TimeSpan.FromMilliseconds(250),
        ReconnectDelay: TimeSpan.FromSeconds(5),
        HeartbeatInterval: TimeSpan.FromSeconds(5),
        HeartbeatTimeout: TimeSpan.FromMilliseconds(500),
        MissedHeartbeatsBeforeUnreachable: 3,
        AcknowledgementFreshness: TimeSpan.FromSeconds(3),
        RefusalLedDuration: TimeSpan.FromSeconds(2),
        AcceptedTone: 0x00,
        RefusedTone: 0x04,
        RingBufferSize: 2000);
}
