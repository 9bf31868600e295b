using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.App.Station;

/// <summary>
/// Hands ordered weighing notifications to the webhook worker (ARCHITEKTUR.md 15.5; ADR 0020).
/// </summary>
/// <remarks>
/// Enqueueing never waits for the target: ARCHITEKTUR.md 15.5 made the webhook an outbox.
/// </remarks>
public interface IWeighingWebhookQueue
{
    /// <summary>
    /// Queues one weighing notification for the webhook worker to forward (ADR 0044).
    /// </summary>
    void Enqueue(WeighingNotification notification);
}
