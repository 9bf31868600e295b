namespace Lorvatec.WeighStation.Core.Ports;

/// <summary>The hand scanner: codes come in, and the operator hears whether one was taken.</summary>
public interface ICommandInput : IDeviceAdapter
{
    IAsyncEnumerable<InputEvent> ListenAsync(CancellationToken cancellationToken);

    /// <returns>False when the acknowledgement could not reach the device.</returns>
    Task<bool> TryAcknowledgeAsync(CommandAcknowledgement acknowledgement, CancellationToken cancellationToken);
}
