namespace Lorvatec.WeighStation.Core.Ports;

/// <summary>The label printer: takes rendered ZPL, and says how it is after a print.</summary>
public interface ILabelPrinter : IDeviceAdapter
{
    Task PrintAsync(string renderedLabel, CancellationToken cancellationToken);

    Task<DeviceHealth> CheckHealthAsync(CancellationToken cancellationToken);
}
