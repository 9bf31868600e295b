/*
 * Sealed positional records, each grouping the values one request carries; the record syntax
 * supplies the constructor, read-only properties and value equality.
 */
using Lorvatec.WeighStation.App.Station;

namespace Lorvatec.WeighStation.Host.Api;

public sealed record IndicatorTareBody(decimal Value);

public sealed record RemoteBody(string SerialNumber, string Name, string Note);

public sealed record EnabledBody(bool Enabled);

/// <summary>
/// Values are nullable, so a key can be present with a null value.
/// </summary>
public sealed record ConfigurationBody(Dictionary<string, string?> Changes);

public sealed record ContainerCountBody(int? Count);

public sealed record ReasonBody(string Reason);

public sealed record LoadBody(decimal Gross);

public sealed record ScanBody(string Content);

/// <summary>
/// Only Value and Note are declared nullable; Reason is not.
/// </summary>
public sealed record TareCorrectionBody(TareAcquisition Acquisition, decimal? Value, string? Note, string Reason);

public sealed record SinkBody(string Sink);
