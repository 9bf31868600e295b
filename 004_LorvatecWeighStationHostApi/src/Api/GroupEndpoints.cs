/*
 * Maps the operator's group actions. Each route binds the group number from the path as a
 * GroupNumber, calls one WeighingService method with any body values, and turns the returned
 * outcome into an HTTP answer through ApiResults.From. Only the list limit, the export sink and
 * the label preview are checked or handled here; every other rule is the service's. Read routes
 * return the service's objects as they come.
 */
using Lorvatec.WeighStation.App.Station;
using Lorvatec.WeighStation.Core.Domain;
using Lorvatec.WeighStation.Core.Identity;

namespace Lorvatec.WeighStation.Host.Api;

/// <summary>The operator's group routes under /api/groups; a group is named by its number's text.</summary>
public static class GroupEndpoints
{
    /// <summary>
    /// Used when the list request gives no limit.
    /// </summary>
    private const int DefaultRecentLimit = 20;

    public static IEndpointRouteBuilder MapGroupEndpoints(this IEndpointRouteBuilder app)
    {
        var groups = app.MapGroup("/api/groups");

        groups.MapGet("/live", (WeighingService station, CancellationToken cancellationToken) =>
            station.ListLiveAsync(cancellationToken));

        // A null limit makes limit < 1 false, so a request without a limit lists the default 20. A
        // limit of 0 or below is refused before the service is called.
        groups.MapGet("", async (int? limit, WeighingService station, CancellationToken cancellationToken) =>
            limit < 1
                ? ApiResults.Invalid($"limit {limit} is below 1.")
                : Results.Ok(await station.ListRecentAsync(limit ?? DefaultRecentLimit, cancellationToken).ConfigureAwait(false)));

        // A null from the service answers 404.
        groups.MapGet("/{number}", async (GroupNumber number, WeighingService station, CancellationToken cancellationToken) =>
            await station.FindAsync(number, cancellationToken).ConfigureAwait(false) is { } group
                ? Results.Ok(group)
                : Results.NotFound());

        groups.MapPost("", async (OpenGroupRequest request, WeighingService station, CancellationToken cancellationToken) =>
            ApiResults.From(await station.OpenGroupAsync(request, cancellationToken).ConfigureAwait(false)));

        groups.MapPut("/{number}/container-count", async (GroupNumber number, ContainerCountBody body, WeighingService station, CancellationToken cancellationToken) =>
            ApiResults.From(await station.SetContainerCountAsync(number, body.Count, cancellationToken).ConfigureAwait(false)));

        groups.MapPost("/{number}/tare", async (GroupNumber number, TareRequest request, WeighingService station, CancellationToken cancellationToken) =>
            ApiResults.From(await station.CaptureTareAsync(number, request, cancellationToken).ConfigureAwait(false)));

        groups.MapPost("/{number}/close", async (GroupNumber number, WeighingService station, CancellationToken cancellationToken) =>
            ApiResults.From(await station.CloseAsync(number, cancellationToken).ConfigureAwait(false)));

        groups.MapPost("/{number}/discard", async (GroupNumber number, ReasonBody body, WeighingService station, CancellationToken cancellationToken) =>
            ApiResults.From(await station.DiscardAsync(number, body.Reason, cancellationToken).ConfigureAwait(false)));

        groups.MapPost("/{number}/print", async (GroupNumber number, WeighingService station, CancellationToken cancellationToken) =>
            ApiResults.From(await station.PrintLabelAsync(number, cancellationToken).ConfigureAwait(false)));

        // A single service call does both steps, and the route answers with its single outcome.
        groups.MapPost("/{number}/close-and-print", async (GroupNumber number, WeighingService station, CancellationToken cancellationToken) =>
            ApiResults.From(await station.CloseAndPrintAsync(number, cancellationToken).ConfigureAwait(false)));

        // Pause and discard take their reason from the body; resume takes none.
        groups.MapPost("/{number}/pause", async (GroupNumber number, ReasonBody body, WeighingService station, CancellationToken cancellationToken) =>
            ApiResults.From(await station.PauseAsync(number, body.Reason, cancellationToken).ConfigureAwait(false)));

        groups.MapPost("/{number}/resume", async (GroupNumber number, WeighingService station, CancellationToken cancellationToken) =>
            ApiResults.From(await station.ResumeAsync(number, cancellationToken).ConfigureAwait(false)));

        groups.MapPost("/{number}/review", async (GroupNumber number, WeighingService station, CancellationToken cancellationToken) =>
            ApiResults.From(await station.StartReviewAsync(number, cancellationToken).ConfigureAwait(false)));

        // The body's acquisition, value and note form the corrected TareRequest, and its reason is
        // passed separately as the reason for the correction.
        groups.MapPost("/{number}/tare-correction", async (GroupNumber number, TareCorrectionBody body, WeighingService station, CancellationToken cancellationToken) =>
            ApiResults.From(await station.CorrectTareAsync(number, new TareRequest(body.Acquisition, body.Value, body.Note), body.Reason, cancellationToken).ConfigureAwait(false)));

        // The :int constraint means a non-numeric sequence does not match this route at all and
        // gets 404.
        groups.MapPost("/{number}/weighings/{sequence:int}/discard", async (GroupNumber number, int sequence, ReasonBody body, WeighingService station, CancellationToken cancellationToken) =>
            ApiResults.From(await station.DiscardWeighingAsync(number, sequence, body.Reason, cancellationToken).ConfigureAwait(false)));

        // A missing or blank sink is refused here without calling the service.
        groups.MapPost("/{number}/export", async (GroupNumber number, SinkBody body, WeighingService station, CancellationToken cancellationToken) =>
            string.IsNullOrWhiteSpace(body.Sink)
                ? ApiResults.Invalid("An export names its sink.")
                : ApiResults.From(await station.ExportAsync(number, body.Sink, cancellationToken).ConfigureAwait(false)));

        // The picture comes as base64 in the JSON; a group that has not closed has no result to show.
        groups.MapGet("/{number}/label", async (GroupNumber number, WeighingService station, CancellationToken cancellationToken) =>
        {
            try
            {
                // A null preview answers 404. An InvalidOperationException from the preview
                // becomes 409 with the code "group-not-closed", the exception's message and the
                // number's text.
                return await station.PreviewLabelAsync(number, cancellationToken).ConfigureAwait(false) is { } preview
                    ? Results.Ok(preview)
                    : Results.NotFound();
            }
            catch (InvalidOperationException exception)
            {
                return Results.Conflict(new GroupRejection("group-not-closed", exception.Message, Group: number.ToString()));
            }
        });

        return app;
    }
}
