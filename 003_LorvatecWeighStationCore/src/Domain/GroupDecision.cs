/*
 * Holds the outcome of handling a group command: either events to record or a rejection with a
 * code and detail. Accept keeps the rejection null, and every Reject variant pairs an empty event
 * array with a rejection, so IsAccepted is true exactly when no rejection is set. The constructor
 * is private, so these factories are the only way to build one.
 */
using Lorvatec.WeighStation.Core.Events;
using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.Core.Domain;

public sealed record GroupDecision
{
    private GroupDecision(IReadOnlyList<GroupEvent> events, GroupRejection? rejection)
    {
        Events = events;
        Rejection = rejection;
    }

    public IReadOnlyList<GroupEvent> Events { get; }
    public GroupRejection? Rejection { get; }

    public bool IsAccepted => Rejection is null;

    /// <summary>
    /// Calling Accept with no arguments gives an accepted decision with zero events.
    /// </summary>
    public static GroupDecision Accept(params GroupEvent[] events) => new(events, null);

    public static GroupDecision Reject(string code, string detail) =>
        new(Array.Empty<GroupEvent>(), new GroupRejection(code, detail));

    public static GroupDecision Reject(GroupRejection rejection) =>
        new(Array.Empty<GroupEvent>(), rejection);

    public static GroupDecision RejectTransition(GroupState state, GroupCommand command) =>
        Reject("illegal-transition",
            $"Command {command} is not allowed while the group is {state}.");
}
