using Lorvatec.WeighStation.Core.Events;
using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.Core.Domain;

/// <summary>
/// The label and the container count derived from the lifts.
/// </summary>
public sealed partial class WeighingGroupAggregate
{
    /// <summary>
    /// Records a print; every print after the first is a reprint, so the first one keeps its time.
    /// </summary>
    public GroupDecision PrintLabel(DateTimeOffset at, string actor)
    {
        if (!GroupTransitions.IsAllowed(State, GroupCommand.PrintLabel))
        {
            return GroupDecision.RejectTransition(State, GroupCommand.PrintLabel);
        }

        return GroupDecision.Accept(new LabelPrinted(Id, Reprint: PrintedAt is not null, at, actor));
    }

    /// <summary>
    /// An accepted lift that carries a count adds to the derived count; a withdrawn one, or one
    /// without a count, adds nothing.
    /// </summary>
    private static bool CountsTowardsLegacyContainerCount(Weighing weighing) =>
        weighing.State == WeighingState.Accepted && weighing.ContainerCount is not null;
}
