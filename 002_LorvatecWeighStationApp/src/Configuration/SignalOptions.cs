using Lorvatec.WeighStation.Core.Ports;

namespace Lorvatec.WeighStation.App.Configuration;

/// <summary>
/// Binding of the "Signal" section. Drives the relay tone patterns per outcome.
/// </summary>
public sealed class SignalOptions : AdapterOptions
{
	/// <summary>
	/// Relay channel the tone patterns are sent on; defaults to zero when the section omits it.
	/// </summary>
	public int Channel { get; set; }

	/// <summary>Tap duration for accepted parts (default 150 ms).</summary>
	public TimeSpan ShortTone { get; set; } = TimeSpan.FromMilliseconds(150);

	/// <summary>Tap duration for rejected parts (default 600 ms).</summary>
	public TimeSpan LongTone { get; set; } = TimeSpan.FromMilliseconds(600);

	/// <summary>Gap between tones when several taps play back-to-back.</summary>
	public TimeSpan Gap { get; set; } = TimeSpan.FromMilliseconds(250);

	/// <summary>How many taps to emit for <see cref="SignalKind.Accepted"/>.</summary>
	public int AcceptedTones { get; set; } = 1;

	/// <summary>How many taps to emit for <see cref="SignalKind.Rejected"/>.</summary>
	public int RejectedTones { get; set; } = 2;

	/// <summary>How many taps to emit for <see cref="SignalKind.GroupClosed"/>.</summary>
	public int GroupClosedTones { get; set; } = 3;

	/// <summary>How many taps to emit for <see cref="SignalKind.NotLevel"/>.</summary>
	public int NotLevelTones { get; set; } = 3;

	/// <summary>
	/// Upper bound for one relay command; the default is one second.
	/// </summary>
	public TimeSpan CommandTimeout { get; set; } = TimeSpan.FromSeconds(1);

	/// <summary>
	/// Unknown kinds fall through to the rejected count, so any new SignalKind plays as a rejection
	/// until it gets its own case here.
	/// </summary>
	public int TonesFor(SignalKind kind) => kind switch
	{
		SignalKind.Accepted => AcceptedTones,
		SignalKind.Rejected => RejectedTones,
		SignalKind.GroupClosed => GroupClosedTones,
		SignalKind.NotLevel => NotLevelTones,
		_ => RejectedTones,
	};
}
