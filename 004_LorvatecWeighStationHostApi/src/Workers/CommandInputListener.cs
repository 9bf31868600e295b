using Lorvatec.WeighStation.App.Station;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.Host.Workers;

/// <summary>
/// Reads the hand scanner. A closing card arms the <see cref="ClosingWindow"/>, so the next press
/// of a group's remote closes and prints it (ADR 0040); any other code goes to the panel that asked
/// for a scan. Each scan is acknowledged once handled, or refused when handling threw.
/// </summary>
public sealed class CommandInputListener(
    ICommandInput input, ClosingWindow closing, IStationNotifier notifier, ILogger<CommandInputListener> log) : BackgroundService
{
    public const string CloseCard = "CLOSE";
    public const string CloseAndContinueCard = "CLOSE-CONTINUE";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (InputEvent scan in input.ListenAsync(stoppingToken).ConfigureAwait(false))
        {
            CommandAcknowledgement acknowledgement = CommandAcknowledgement.Accepted;
            try
            {
                switch (scan.Payload)
                {
                    case CloseCard:
                        closing.Arm(ClosingIntent.Finish);
                        break;
                    case CloseAndContinueCard:
                        closing.Arm(ClosingIntent.Continue);
                        break;
                    default:
                        await notifier.CodeScannedAsync(new CodeScanned(scan.SourceId, scan.Payload, Verb: null, scan.At), stoppingToken)
                            .ConfigureAwait(false);
                        break;
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                log.LogError(exception, "The scan {Payload} from {Source} could not be handled", scan.Payload, scan.SourceId);
                acknowledgement = CommandAcknowledgement.Refused;
            }

            await input.TryAcknowledgeAsync(acknowledgement, stoppingToken).ConfigureAwait(false);
        }
    }
}
