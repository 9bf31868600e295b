using System.Threading;
using System.Threading.Tasks;
using Lorvatec.WeighStation.App.Projections;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.App.Station;

/// <summary>
/// A notifier that sends nothing.
/// </summary>
/// <remarks>
/// Lets the service provider resolve <see cref="IStationNotifier" /> where nothing listens.
/// </remarks>
public sealed class NullStationNotifier : IStationNotifier
{
    /// <summary>The one instance. The type itself has nothing to hold.</summary>
    public static IStationNotifier Instance { get; } = new NullStationNotifier();

    /// <summary>
    /// Every notification completes at once and ignores its arguments, so callers can await it
    /// without checking whether anything listens.
    /// </summary>
    public Task GroupChangedAsync(GroupDetail group, CancellationToken cancellationToken)
        => Task.CompletedTask;

    public Task TriggerRefusedAsync(TriggerRefused refusal, CancellationToken cancellationToken)
        => Task.CompletedTask;

    public Task RemotePressedAsync(RemotePress press, CancellationToken cancellationToken)
        => Task.CompletedTask;

    public Task CodeScannedAsync(CodeScanned scan, CancellationToken cancellationToken)
        => Task.CompletedTask;

    public Task DeviceHealthChangedAsync(DeviceHealth health, CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <summary>
    /// The ScaleMonitor still records this as pushed, so the change gate goes on working with no
    /// surfaces behind it.
    /// </summary>
    public Task ScaleReadingChangedAsync(ScaleReading reading, CancellationToken cancellationToken)
        => Task.CompletedTask;
}
