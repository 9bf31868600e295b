using System.Net.Http.Json;
using System.Threading.Channels;
using Lorvatec.WeighStation.App.Configuration;
using Lorvatec.WeighStation.App.Station;
using Lorvatec.WeighStation.Core.Model;
using Microsoft.Extensions.Options;

namespace Lorvatec.WeighStation.Host.Workers;

/// <summary>
/// The webhook outbox (ARCHITEKTUR.md 15.5): accepted weighings queue in memory and are POSTed as
/// JSON to Station:Webhook:Url, one at a time, each within Station:Webhook:Timeout.
/// </summary>
/// <remarks>
/// Enqueueing never waits for the receiver. An empty Url drops the notifications; a POST that
/// fails is logged and the next one goes out all the same.
/// </remarks>
public sealed class WebhookForwarder(IOptions<StationOptions> options, ILogger<WebhookForwarder> log)
    : BackgroundService, IWeighingWebhookQueue
{
    private readonly Channel<WeighingNotification> _queue = Channel.CreateUnbounded<WeighingNotification>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly HttpClient _http = new();
    private readonly WebhookOptions _webhook = options.Value.Webhook;

    public void Enqueue(WeighingNotification notification) => _queue.Writer.TryWrite(notification);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (WeighingNotification notification in _queue.Reader.ReadAllAsync(stoppingToken).ConfigureAwait(false))
        {
            if (string.IsNullOrWhiteSpace(_webhook.Url))
            {
                continue;
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            timeout.CancelAfter(_webhook.Timeout);
            try
            {
                // Buffered, so the body goes with its Content-Length rather than chunked.
                using var content = JsonContent.Create(notification);
                await content.LoadIntoBufferAsync(timeout.Token).ConfigureAwait(false);
                using var response = await _http.PostAsync(_webhook.Url, content, timeout.Token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                log.LogWarning(exception, "Weighing {Sequence} of group {Number} did not reach the webhook", notification.Sequence, notification.GroupNumber);
            }
        }
    }

    public override void Dispose()
    {
        _http.Dispose();
        base.Dispose();
    }
}
