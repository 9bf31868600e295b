namespace Lorvatec.WeighStation.App.Configuration;

/// <summary>Binding of the "Webhook" section; an empty Url forwards nothing.</summary>
public sealed class WebhookOptions
{
	public string? Url { get; set; }

	public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(10);
}
