namespace Lorvatec.WeighStation.App.Configuration;

/// <summary>
/// Binding of the "Scale" section.
/// </summary>
public sealed class ScaleOptions : AdapterOptions
{
	/// <summary>
	/// When true, the station address prefix is sent with each request.
	/// </summary>
	public bool AddressPrefix { get; set; }

	/// <summary>
	/// Network address of the scale.
	/// </summary>
	public string? Address { get; set; }

	/// <summary>
	/// When true, the app retains the weights it pulled for each part.
	/// </summary>
	public bool AlibiMemory { get; set; }

	/// <summary>Decimal separator (`.` or `,`). Default `.`.</summary>
	public char DecimalSeparator { get; set; } = '.';

	/// <summary>
	/// TCP port of the scale at Address; defaults to 8081 when not configured.
	/// </summary>
	public int Port { get; set; } = 8081;

	/// <summary>Scale division. Default 20.</summary>
	public decimal Division { get; set; } = 20;

	/// <summary>
	/// Minimum gap between live reads. Default 500 ms.
	/// </summary>
	public TimeSpan LivePollInterval { get; set; } = TimeSpan.FromMilliseconds(500);
}
