using Lorvatec.WeighStation.App.Station;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.Host.Workers;

/// <summary>
/// Hands every press the receiver hears to <see cref="WeighingService.HandleTriggerAsync"/>. A
/// press that fails is logged and the listening goes on: the next remote must still be heard.
/// </summary>
public sealed class TriggerListener(ITriggerSource source, WeighingService station, ILogger<TriggerListener> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (InputEvent press in source.ListenAsync(stoppingToken).ConfigureAwait(false))
        {
            try
            {
                await station.HandleTriggerAsync(press, stoppingToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                log.LogError(exception, "The press {Payload} from {Source} failed", press.Payload, press.SourceId);
            }
        }
    }
}
