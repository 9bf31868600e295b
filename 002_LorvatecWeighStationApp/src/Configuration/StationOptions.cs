namespace Lorvatec.WeighStation.App.Configuration;

/// <summary>
/// Binding of the "Station" section; every key of <see cref="ConfigurationCatalog"/> is a path
/// in here, and <see cref="StationOptionsValidator"/> checks it before the station starts.
/// </summary>
public sealed class StationOptions
{
	public const string Section = "Station";

	/// <summary>The station code in every group number (ADR 0004).</summary>
	public string StationId { get; set; } = "";

	public string DisplayName { get; set; } = "";

	/// <summary>IANA or Windows id of the zone all shown and printed times are in.</summary>
	public string TimeZone { get; set; } = "";

	/// <summary>How long a group may stay open before the station marks it orphaned.</summary>
	public TimeSpan OrphanAfter { get; set; }

	public DatabaseOptions Database { get; set; } = new();

	public ScaleOptions Scale { get; set; } = new();

	public PrinterOptions Printer { get; set; } = new();

	public TriggerOptions Trigger { get; set; } = new();

	public CommandInputOptions CommandInput { get; set; } = new();

	public SignalOptions Signal { get; set; } = new();

	public WebhookOptions Webhook { get; set; } = new();
}
