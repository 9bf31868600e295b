using System.Globalization;
using System.Text.RegularExpressions;
using Lorvatec.WeighStation.App.Configuration;
using Lorvatec.WeighStation.App.Projections;
using Lorvatec.WeighStation.Stubs;
using Microsoft.Extensions.Options;

namespace Lorvatec.WeighStation.App.Labels;

/// <summary>
/// Fills the station's ZPL template with a closed group's result and pictures it for the
/// preview (ARCHITEKTUR.md 10.3).
/// </summary>
/// <remarks>
/// The template is the one <see cref="PrinterOptions.ResolveTemplatePath"/> finds, read on every
/// render so an operator's edit shows on the next label. Each <c>{Name}</c> is a member of
/// <see cref="GroupResult"/>, <c>{DisplayName}</c> or <c>{Version}</c>: weights in kg with one
/// decimal, times in the station's zone, all in the invariant culture.
/// </remarks>
public sealed class LabelRenderer
{
    private static readonly Regex Placeholder = new(@"\{(\w+)\}", RegexOptions.Compiled);

    private readonly StationPaths _paths;
    private readonly PrinterOptions _printer;

    public LabelRenderer(StationPaths paths, IOptions<StationOptions> options)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(options);
        _paths = paths;
        _printer = options.Value.Printer;
    }

    public RenderedLabel Render(GroupResult result, TimeZoneInfo zone, string displayName, string version)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(zone);

        string Weight(decimal kg) => kg.ToString("0.0", CultureInfo.InvariantCulture);
        string Time(DateTimeOffset at) => TimeZoneInfo.ConvertTime(at, zone).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [nameof(GroupResult.Id)] = result.Id.ToString(),
            [nameof(GroupResult.Number)] = result.Number.ToString(),
            [nameof(GroupResult.StationId)] = result.StationId,
            [nameof(GroupResult.TotalWeight)] = Weight(result.TotalWeight),
            [nameof(GroupResult.Tare)] = Weight(result.Tare),
            [nameof(GroupResult.AcceptedCount)] = result.AcceptedCount.ToString(CultureInfo.InvariantCulture),
            [nameof(GroupResult.RejectedCount)] = result.RejectedCount.ToString(CultureInfo.InvariantCulture),
            [nameof(GroupResult.ContainerCount)] = result.ContainerCount.ToString(CultureInfo.InvariantCulture),
            [nameof(GroupResult.Reference)] = result.Reference ?? "",
            [nameof(GroupResult.Fields)] = string.Join(", ", result.Fields.Select(field => $"{field.Key}: {field.Value}")),
            [nameof(GroupResult.OpenedAt)] = Time(result.OpenedAt),
            [nameof(GroupResult.ClosedAt)] = Time(result.ClosedAt),
            [nameof(GroupResult.TimeUncertain)] = result.TimeUncertain ? "ja" : "nein",
            ["DisplayName"] = displayName,
            ["Version"] = version,
        };

        string template = File.ReadAllText(_printer.ResolveTemplatePath(_paths));
        string zpl = Placeholder.Replace(template, match =>
            values.TryGetValue(match.Groups[1].Value, out var value) ? value : match.Value);
        return new RenderedLabel(zpl, ZplRenderer.RenderPng(zpl));
    }
}
