namespace Lorvatec.WeighStation.Core.Ports;

/// <summary>The receiver the remotes press through; each press is one <see cref="InputKind.Trigger"/> event.</summary>
public interface ITriggerSource : IDeviceAdapter
{
    IAsyncEnumerable<InputEvent> ListenAsync(CancellationToken cancellationToken);
}
