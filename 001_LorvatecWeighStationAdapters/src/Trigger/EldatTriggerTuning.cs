/*
 * Groups the timing and buffer settings for the Eldat trigger, with one preset default.
 */
namespace Lorvatec.WeighStation.Adapters.Trigger;

/// <summary>Timeout, deduplication, reconnect and ring buffer parameters for the Eldat trigger.</summary>
public sealed record EldatTriggerTuning(
    TimeSpan AliveTimeout,
    TimeSpan DuplicateWindow,
    TimeSpan ReadTimeout,
    TimeSpan ReconnectDelay,
    int RingBufferSize)
{
    /// <summary>
    /// One shared instance is created once, so every read of Default returns the same record;
    /// derive changed settings with a with-expression.
    /// </summary>
    public static EldatTriggerTuning Default { get; } = new(
        AliveTimeout: TimeSpan.FromSeconds(6),
        DuplicateWindow: TimeSpan.FromSeconds(1.5),
        ReadTimeout: TimeSpan.FromMilliseconds(500),
        ReconnectDelay: TimeSpan.FromSeconds(5),
        RingBufferSize: 2000);
}
