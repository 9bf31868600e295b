using System.Globalization;
using Lorvatec.WeighStation.Adapters.Diagnostics;
using Lorvatec.WeighStation.Core.Model;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.Adapters.Simulation;

/// <summary>The simulated scale's behaviour. Timing is relative to placing the load.</summary>
public sealed record SimulatedScaleOptions(
    bool AlibiMemory = false,
    TimeSpan? SettleTime = null,
    decimal Wobble = 60m,
    int Seed = 20260824)
{
    /// <summary>
    /// With no SettleTime given, a load settles two seconds after it is placed.
    /// </summary>
    public TimeSpan EffectiveSettleTime => SettleTime ?? TimeSpan.FromSeconds(2);
}

/// <summary>
/// A simulated scale.
/// <para>
/// <b>AlibiMemory.</b> On means <see cref="CaptureAsync"/> stores a stable reading in
/// the alibi memory and returns its reference — <c>00001-000217</c>. Off means the
/// reading is returned as read.
/// </para>
/// </summary>
public sealed class SimulatedScale : IScale
{
    private readonly TimeProvider _time;
    private readonly SimulatedScaleOptions _options;
    private readonly RawTrafficBuffer _traffic;
    private readonly Random _random;
    /// <summary>
    /// Always 1, so every reference starts with 00001.
    /// </summary>
    private const int AlibiOverwrites = 1;

    private DateTimeOffset _loadedAt;
    private int _alibiCounter;
    private DateTimeOffset? _lastRead;

    public string Unit { get; set; } = "kg";

    public SimulatedScale(
        string sourceId, TimeProvider time, SimulatedScaleOptions? options = null, int ringBufferSize = 2000)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        ArgumentNullException.ThrowIfNull(time);
        SourceId = sourceId;
        _time = time;
        _options = options ?? new SimulatedScaleOptions();
        _traffic = new RawTrafficBuffer(ringBufferSize);
        // Seeded, so the unsettled wobble repeats the same sequence for the same seed.
        _random = new Random(_options.Seed);

        // Settled, not at zero: a scale nobody loaded has nothing to settle.
        _loadedAt = time.GetUtcNow() - this._options.EffectiveSettleTime;
    }

    public string SourceId { get; }

    public DeviceHealth Health => Silent
        ? new(SourceId, DeviceState.Offline,
            "Simulator, forced silent.", _time.GetUtcNow(), _lastRead, IsRequired: true)
        : new(SourceId, DeviceState.Healthy,
            $"Simulator, alibi memory {(_options.AlibiMemory ? "on" : "off")}.", _time.GetUtcNow(), _lastRead, IsRequired: true);

    public IReadOnlyList<RawTraffic> RecentTraffic => _traffic.Snapshot();

    /// <summary>
    /// The gross weight on the pan.
    /// </summary>
    public decimal Load { get; private set; }

    /// <summary>The tare the indicator holds; with one set, readings are net.</summary>
    public decimal IndicatorTare { get; set; }

    /// <summary>
    /// What the next capture reports, so a test gets a device's next reading
    /// without one having to be invented.
    /// </summary>
    public ScaleStatus? NextStatus { get; set; }

    /// <summary>No answer at all: the disconnected truck scale.</summary>
    public bool Silent { get; set; }

    /// <summary>
    /// Puts a weight on the pan, replacing the one already there, and starts
    /// the settle time.
    /// </summary>
    public void PlaceLoad(decimal gross)
    {
        Load = gross;
        // Restarts settling: reads stay unstable until the settle time has passed again.
        _loadedAt = _time.GetUtcNow();
        _traffic.Add(_loadedAt, TrafficDirection.Inbound, $"simulated load {gross.ToString("0.0", CultureInfo.InvariantCulture)} kg placed");
    }

    public Task<WeightSample> ReadAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Throws before reading, so a silent scale leaves the last-read time unchanged.
        RefuseWhileSilent();
        return Task.FromResult(Read());
    }

    public Task<WeightSample> CaptureAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        RefuseWhileSilent();

        // A forced status other than stable is the whole answer, once.
        // The capture mode has no say.
        var forced = NextStatus;
        // Cleared before the check, so a forced Stable is used up too and gives an ordinary
        // capture.
        NextStatus = null;
        if (forced is { } status && status != ScaleStatus.Stable)
        {
            // A forced failure reports zero weight and gets no alibi reference.
            var captured = new WeightSample(0m, IndicatorTare, Unit, status,
                WeightOrigin.Gross, AlibiReference: null, At: _time.GetUtcNow(), RawFrame: $"forced {status}");
            _traffic.Add(captured.At, TrafficDirection.Inbound, $"capture forced to {status}");
            return Task.FromResult(captured);
        }

        return Task.FromResult(_options.AlibiMemory ? CaptureThroughAlibi() : CaptureThroughRext());
    }

    public Task<bool> ClearTareAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        RefuseWhileSilent();
        IndicatorTare = 0m;
        _traffic.Add(_time.GetUtcNow(), TrafficDirection.Outbound, "CLEAR");
        return Task.FromResult(true);
    }

    /// <summary>
    /// The PID: the reading it stores must be <c>ST</c>, so a weight still moving is
    /// refused, not memorised, and comes back without a reference.
    /// </summary>
    private WeightSample CaptureThroughAlibi()
    {
        var sample = Read();
        if (sample.Status != ScaleStatus.Stable)
        {
            _traffic.Add(sample.At, TrafficDirection.Inbound, $"PID -> {sample.Status}, NO");
            // Nothing is stored, so the counter does not move.
            return sample with { AlibiReference = null };
        }

        // The overwrite count leads the reference.
        _alibiCounter++;
        // The third stored reading gives "00001-000003"; past 999999 the second part simply grows
        // wider.
        var reference = $"{AlibiOverwrites:D5}-{_alibiCounter:D6}";
        _traffic.Add(sample.At, TrafficDirection.Inbound, $"PID -> ST {reference}");
        return sample with { AlibiReference = reference };
    }

    /// <summary>
    /// The REXT: the reading as read, <c>ST</c> or <c>US</c>, recorded as traffic.
    /// </summary>
    private WeightSample CaptureThroughRext()
    {
        var sample = Read();
        _traffic.Add(sample.At, TrafficDirection.Inbound, $"REXT -> {(sample.Status == ScaleStatus.Stable ? "ST" : "US")} {sample.Gross.ToString("0.0", CultureInfo.InvariantCulture)} kg");
        return sample;
    }

    private void RefuseWhileSilent()
    {
        if (Silent)
            throw new IOException($"{SourceId}: the device did not answer.");
    }

    /// <remarks>
    /// Settles after <see cref="SimulatedScaleOptions.EffectiveSettleTime"/>, and a settled reading
    /// is exact: a perpetual wobble would make no weight ever settle.
    /// </remarks>
    private WeightSample Read()
    {
        var now = _time.GetUtcNow();
        // Every read counts, unstable ones included.
        _lastRead = now;

        // Stable once the elapsed time reaches the settle time: with the default, a read exactly 2
        // s after loading is stable.
        var settled = now - _loadedAt >= _options.EffectiveSettleTime;
        var wobble = settled
            ? 0m
            : (decimal)((_random.NextDouble() - 0.5) * 2.0) * _options.Wobble;

        // Rounded to one decimal, e.g. 1234.56 becomes 1234.6.
        var gross = decimal.Round(Load + wobble, 1);
        // Any nonzero tare, negative included, makes the reading net.
        var origin = IndicatorTare == 0m ? WeightOrigin.Gross : WeightOrigin.Net;
        // Net is gross minus tare: gross 15000.0 with tare 3000.0 gives "NT,12000.0,PT,3000.0".
        // The sample still carries the gross.
        var raw = origin == WeightOrigin.Net
            ? $"REXT {(settled ? "ST" : "US")},NT,{(gross - IndicatorTare).ToString("0.0", CultureInfo.InvariantCulture)},PT,{IndicatorTare.ToString("0.0", CultureInfo.InvariantCulture)},{Unit}"
            : $"REXT {(settled ? "ST" : "US")},GS,{gross.ToString("0.0", CultureInfo.InvariantCulture)},{Unit}";
        return new WeightSample(gross, IndicatorTare, Unit,
            settled ? ScaleStatus.Stable : ScaleStatus.Unstable, origin, AlibiReference: null, At: now, RawFrame: raw);
    }
}
