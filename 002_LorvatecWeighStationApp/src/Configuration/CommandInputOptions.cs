namespace Lorvatec.WeighStation.App.Configuration;

/// <summary>Binding of the "CommandInput" section: the hand scanner.</summary>
public sealed class CommandInputOptions : AdapterOptions
{
	/// <summary>The scanner's BEEP code after an accepted command.</summary>
	public byte AcceptedTone { get; set; }

	/// <summary>The scanner's BEEP code after a refused command.</summary>
	public byte RefusedTone { get; set; } = 4;
}
