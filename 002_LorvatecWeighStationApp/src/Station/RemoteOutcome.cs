using Lorvatec.WeighStation.Core.Domain;

namespace Lorvatec.WeighStation.App.Station;

/// <summary>What a change to the remote inventory came to: done, or refused with a code.</summary>
public sealed record RemoteOutcome(GroupRejection? Rejection)
{
    public static RemoteOutcome Ok { get; } = new((GroupRejection?)null);

    public bool IsAccepted => Rejection is null;

    public static RemoteOutcome Reject(string code, string detail) => new(new GroupRejection(code, detail));
}
