namespace Lorvatec.WeighStation.Core.Ports;

/// <summary>What every device adapter shows the technician: its health and its recent traffic.</summary>
public interface IDeviceAdapter
{
    string SourceId { get; }

    DeviceHealth Health { get; }

    IReadOnlyList<RawTraffic> RecentTraffic { get; }
}
