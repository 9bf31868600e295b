namespace Lorvatec.WeighStation.Core.Ports;

/// <summary>How a device adapter judges its device right now.</summary>
public enum DeviceState
{
    Healthy,
    Connected,
    Degraded,
    Faulted,
    Unreachable,
    Offline,
}
