namespace Lorvatec.WeighStation.App.Configuration;

/// <summary>Binding of the "Trigger" section: the radio receiver the remotes press through.</summary>
public sealed class TriggerOptions : AdapterOptions
{
	/// <summary>A second telegram of the same remote within this is the same press.</summary>
	public TimeSpan DuplicateWindow { get; set; } = TimeSpan.FromSeconds(1.5);

	/// <summary>How long the receiver may stay silent before it counts as faulted.</summary>
	public TimeSpan AliveTimeout { get; set; } = TimeSpan.FromSeconds(6);
}
