using Lorvatec.WeighStation.App.Station;
using Lorvatec.WeighStation.Core.Domain;

namespace Lorvatec.WeighStation.Host.Api;

/// <summary>
/// How an outcome becomes a status code: accepted is 200, an unknown group 404, and every other
/// refusal 409 with its <see cref="GroupRejection"/>, code and all.
/// </summary>
public static class ApiResults
{
    private const string NotFoundCode = "weighing-not-found";

    public static IResult From(CommandOutcome outcome) =>
        outcome.IsAccepted ? Results.Ok(outcome.Group) : Refused(outcome.Rejection!);

    public static IResult From(PrintOutcome outcome) =>
        outcome.IsAccepted ? Results.Ok(outcome) : Refused(outcome.Rejection!);

    public static IResult From(RemoteOutcome outcome) =>
        outcome.IsAccepted ? Results.NoContent() : Refused(outcome.Rejection!);

    public static IResult Refused(GroupRejection rejection) =>
        rejection.Code == NotFoundCode ? Results.NotFound(rejection) : Results.Conflict(rejection);

    /// <summary>A request the station cannot read, with why.</summary>
    public static IResult Invalid(params IEnumerable<string> errors) => Results.BadRequest(new { Errors = errors });
}
