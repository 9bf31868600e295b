using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.Core.Ports;

/// <summary>The scale: a live reading, a capture to weigh with, and clearing the indicator's tare.</summary>
public interface IScale : IDeviceAdapter
{
    Task<WeightSample> ReadAsync(CancellationToken cancellationToken);

    Task<WeightSample> CaptureAsync(CancellationToken cancellationToken);

    /// <returns>True when the indicator took the command.</returns>
    Task<bool> ClearTareAsync(CancellationToken cancellationToken);
}
