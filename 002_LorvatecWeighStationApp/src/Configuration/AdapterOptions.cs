namespace Lorvatec.WeighStation.App.Configuration;

/// <summary>
/// What every device module's section carries: which driver serves it, where its device is, and
/// how much traffic the technician view keeps.
/// </summary>
public class AdapterOptions
{
	/// <summary>The driver name, one of the catalog's choices; the simulator needs no device.</summary>
	public string Driver { get; set; } = "simulator";

	/// <summary>A serial port such as COM4, or a host name; unused by the simulator.</summary>
	public string? Endpoint { get; set; }

	public int RingBufferSize { get; set; } = 2000;
}
