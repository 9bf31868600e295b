using System.Text;
using Lorvatec.WeighStation.Adapters.Diagnostics;
using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.Adapters.Simulation;

/// <summary>
/// A label printer simulator: labels are written to files instead of coming out on paper.
/// </summary>
/// <remarks>
/// Each ZPL block is written to <c>&lt;directory&gt;/label-yyyyMMdd-HHmmss-fff.zpl</c> with LF line endings
/// and UTF-8 without a byte order mark, so a generated label can still be printed at a real printer later.
/// </remarks>
public sealed class FileLabelPrinter : ILabelPrinter
{
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);

    private readonly string _directory;
    private readonly TimeProvider _time;
    private readonly RawTrafficBuffer _traffic;
    private DateTimeOffset? _lastPrint;

    public FileLabelPrinter(string sourceId, string directory, TimeProvider time, int ringBufferSize = 200)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(time);
        SourceId = sourceId;
        _directory = directory;
        _time = time;
        _traffic = new RawTrafficBuffer(ringBufferSize);
    }

    /// <inheritdoc />
    public string SourceId { get; }

    public string Directory => _directory;

    /// <summary>Path of the most recent file written, or <c>null</c> until the first print.</summary>
    public string? LastFile { get; private set; }

    /// <summary>
    /// Always reports Healthy, stamped with the current time on each read.
    /// </summary>
    public DeviceHealth Health => new(SourceId, DeviceState.Healthy,
        $"Simulator, writing to {_directory}.", _time.GetUtcNow(), _lastPrint);

    public IReadOnlyList<RawTraffic> RecentTraffic => _traffic.Snapshot();

    /// <inheritdoc />
    public async Task PrintAsync(string renderedLabel, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(renderedLabel);
        // Runs on every print, so a folder deleted after construction is recreated; an existing
        // folder is left as is.
        System.IO.Directory.CreateDirectory(_directory);
        var now = _time.GetUtcNow();
        // Names are unique only to the millisecond, so a second print within the same millisecond
        // overwrites the earlier file.
        var path = Path.Combine(_directory, $"label-{now.UtcDateTime:yyyyMMdd-HHmmss-fff}.zpl");
        var normalised = renderedLabel.ReplaceLineEndings("\n");
        await File.WriteAllTextAsync(path, normalised, Utf8WithoutBom, cancellationToken).ConfigureAwait(false);
        // Set only after the write succeeds, so a failed or cancelled write keeps the previous
        // LastFile and last-print time.
        LastFile = path;
        _lastPrint = now;
        // Length counts characters after normalisation, not bytes written: "A\r\nB" is logged as
        // 3.
        _traffic.Add(now, TrafficDirection.Outbound, $"wrote {normalised.Length} characters to {path}");
    }

    /// <inheritdoc />
    public Task<DeviceHealth> CheckHealthAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Health);
    }
}
