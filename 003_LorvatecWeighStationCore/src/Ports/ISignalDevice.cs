namespace Lorvatec.WeighStation.Core.Ports;

/// <summary>The beacon or siren that answers a press where the driver can hear it.</summary>
public interface ISignalDevice : IDeviceAdapter
{
    Task SignalAsync(SignalKind kind, CancellationToken cancellationToken);
}
