/*
 * Picks each module's adapter by its configured Driver, compared lower-cased, and registers it
 * through Add, so each module gets one singleton reachable by its concrete type, its port and
 * IDeviceAdapter. The concrete registration is what lets DeviceEndpoints find a simulator with
 * GetService, and the IDeviceAdapter entries are what its device list enumerates. Each factory
 * runs when its device is first resolved and reads the options captured here. A driver with no
 * case throws while services are being added, before the host starts.
 */
using Lorvatec.WeighStation.Adapters.Command;
using Lorvatec.WeighStation.Adapters.Printer;
using Lorvatec.WeighStation.Adapters.Scale;
using Lorvatec.WeighStation.Adapters.Serial;
using Lorvatec.WeighStation.Adapters.Signal;
using Lorvatec.WeighStation.Adapters.Simulation;
using Lorvatec.WeighStation.Adapters.Trigger;
using Lorvatec.WeighStation.App.Configuration;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.Host;

/// <summary>
/// Builds each module's device by its Driver, under its StationDevices name: one singleton,
/// resolvable as itself, as its port and as an <see cref="IDeviceAdapter"/>.
/// </summary>
/// <remarks>
/// A driver this program has no adapter for stops the start here, naming module and driver,
/// rather than failing at the first weighing.
/// </remarks>
public static class StationDeviceRegistration
{
    /// <summary>The rate the serial devices are opened at; their USB serial ports take any.</summary>
    private const int BaudRate = 9600;

    /// <summary>
    /// The Driver value that selects a module's simulated device; it is compared after
    /// lower-casing, so "Simulator" matches too.
    /// </summary>
    private const string Simulator = "simulator";

    public static IServiceCollection AddStationDevices(this IServiceCollection services, StationOptions station, StationPaths paths)
    {
        ArgumentNullException.ThrowIfNull(station);
        ArgumentNullException.ThrowIfNull(paths);
        // Registered whatever the configuration; only the serial adapters below ask for it.
        services.AddSingleton<ISerialLinkFactory, SerialPortLinkFactory>();

        switch (station.Scale.Driver.ToLowerInvariant())
        {
            case Simulator:
                Add<SimulatedScale, IScale>(services, (_, time) => new SimulatedScale(StationDevices.Scale, time,
                    new SimulatedScaleOptions(AlibiMemory: station.Scale.AlibiMemory), station.Scale.RingBufferSize));
                break;
            case "dini-tcp":
                // The scale address goes to the adapter only when AddressPrefix is set; otherwise
                // null is passed.
                Add<DiniTcpScale, IScale>(services, (_, time) => new DiniTcpScale(StationDevices.Scale,
                    station.Scale.Endpoint!, station.Scale.Port, station.Scale.AddressPrefix ? station.Scale.Address : null,
                    station.Scale.AlibiMemory, time, station.Scale.RingBufferSize));
                break;
            default:
                throw NoAdapter("Scale", station.Scale.Driver);
        }

        switch (station.Trigger.Driver.ToLowerInvariant())
        {
            case Simulator:
                Add<SimulatedTriggerSource, ITriggerSource>(services, (_, time) =>
                    new SimulatedTriggerSource(StationDevices.Trigger, time, station.Trigger.RingBufferSize));
                break;
            case "eldat-rcd22":
                // Starts from the adapter's default tuning and overrides only the duplicate
                // window, alive timeout and buffer size; every other field keeps its default.
                Add<EldatTriggerSource, ITriggerSource>(services, (provider, time) => new EldatTriggerSource(
                    StationDevices.Trigger, new SerialSettings(station.Trigger.Endpoint!, BaudRate),
                    provider.GetRequiredService<ISerialLinkFactory>(), time,
                    EldatTriggerTuning.Default with
                    {
                        DuplicateWindow = station.Trigger.DuplicateWindow,
                        AliveTimeout = station.Trigger.AliveTimeout,
                        RingBufferSize = station.Trigger.RingBufferSize,
                    }));
                break;
            default:
                throw NoAdapter("Trigger", station.Trigger.Driver);
        }

        switch (station.CommandInput.Driver.ToLowerInvariant())
        {
            case Simulator:
                Add<SimulatedCommandInput, ICommandInput>(services, (_, time) =>
                    new SimulatedCommandInput(StationDevices.Scanner, time, station.CommandInput.RingBufferSize));
                break;
            case "zebra-ssi-cdc":
                // As with the trigger, only the two tones and the buffer size come from
                // configuration; the rest stays ScannerTuning.Default.
                Add<ScannerCommandInput, ICommandInput>(services, (provider, time) => new ScannerCommandInput(
                    StationDevices.Scanner, new SerialSettings(station.CommandInput.Endpoint!, BaudRate),
                    provider.GetRequiredService<ISerialLinkFactory>(), time,
                    ScannerTuning.Default with
                    {
                        AcceptedTone = station.CommandInput.AcceptedTone,
                        RefusedTone = station.CommandInput.RefusedTone,
                        RingBufferSize = station.CommandInput.RingBufferSize,
                    }));
                break;
            default:
                throw NoAdapter("CommandInput", station.CommandInput.Driver);
        }

        switch (station.Printer.Driver.ToLowerInvariant())
        {
            case Simulator:
                // The simulated printer writes its output into OutputDirectory, resolved under the
                // station's data root.
                Add<FileLabelPrinter, ILabelPrinter>(services, (_, time) => new FileLabelPrinter(StationDevices.Printer,
                    paths.InDataRoot(station.Printer.OutputDirectory), time, station.Printer.RingBufferSize));
                break;
            case "zebra-tcp":
                Add<ZebraTcpPrinter, ILabelPrinter>(services, (_, time) => new ZebraTcpPrinter(StationDevices.Printer,
                    station.Printer.Endpoint!, station.Printer.Port, time, station.Printer.RingBufferSize));
                break;
            default:
                throw NoAdapter("Printer", station.Printer.Driver);
        }

        switch (station.Signal.Driver.ToLowerInvariant())
        {
            case Simulator:
                Add<SimulatedSignalDevice, ISignalDevice>(services, (_, time) =>
                    new SimulatedSignalDevice(StationDevices.Signal, time, station.Signal.RingBufferSize));
                break;
            case "numato-relay":
                // Registered only with this driver, since RelaySignalDevice is its only user here.
                services.AddSingleton<IRelayBoardFactory, NumatoRelayBoardFactory>();
                Add<RelaySignalDevice, ISignalDevice>(services, (provider, time) => new RelaySignalDevice(
                    StationDevices.Signal, station.Signal.Endpoint!,
                    new RelaySignalTuning(station.Signal.Channel, station.Signal.ShortTone, station.Signal.LongTone,
                        station.Signal.Gap, station.Signal.CommandTimeout, station.Signal.RingBufferSize),
                    station.Signal.TonesFor, provider.GetRequiredService<IRelayBoardFactory>(), time));
                break;
            default:
                throw NoAdapter("Signal", station.Signal.Driver);
        }

        return services;
    }

    private static void Add<TDevice, TPort>(IServiceCollection services, Func<IServiceProvider, TimeProvider, TDevice> create)
        where TDevice : class, TPort
        where TPort : class, IDeviceAdapter
    {
        // The factory runs once, on the first resolution of TDevice, with the container's
        // TimeProvider, which must be registered or resolution throws.
        services.AddSingleton(provider => create(provider, provider.GetRequiredService<TimeProvider>()));
        // The port and IDeviceAdapter resolve through TDevice instead of calling create again, so
        // all three yield the same instance. IDeviceAdapter is added once per module, so
        // IEnumerable<IDeviceAdapter> lists all five devices.
        services.AddSingleton<TPort>(provider => provider.GetRequiredService<TDevice>());
        services.AddSingleton<IDeviceAdapter>(provider => provider.GetRequiredService<TDevice>());
    }

    /// <summary>
    /// The message names the configuration key, for example Station:Scale:Driver, together with the
    /// value found, so the wrong setting can be located.
    /// </summary>
    private static InvalidOperationException NoAdapter(string module, string driver) =>
        new($"Station:{module}:Driver '{driver}' has no adapter in this program; the {module} cannot start.");
}
