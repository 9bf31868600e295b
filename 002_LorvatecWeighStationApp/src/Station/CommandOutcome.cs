using Lorvatec.WeighStation.App.Projections;
using Lorvatec.WeighStation.Core.Domain;

namespace Lorvatec.WeighStation.App.Station;

/// <summary>
/// What a command on a group came to: the group as it stands now, or why nothing happened.
/// </summary>
public sealed record CommandOutcome(GroupDetail? Group, GroupRejection? Rejection)
{
    public bool IsAccepted => Rejection is null;

    public static CommandOutcome Accept(GroupDetail group) => new(group, null);

    public static CommandOutcome Reject(GroupRejection rejection) => new(null, rejection);

    public static CommandOutcome Reject(string code, string detail) => new(null, new GroupRejection(code, detail));
}
