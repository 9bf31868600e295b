namespace Lorvatec.WeighStation.Core.Model;

/// <summary>
/// Where a group stands in its lifecycle; <see cref="Domain.GroupTransitions"/> says which
/// command leads from one state to the next.
/// </summary>
public enum GroupState
{
    Prepared,
    Weighing,
    Paused,
    Orphaned,
    Review,
    Closed,
    Printed,
    Done,
    Discarded,

    /// <summary>No transition leads here; the station drops such a group from memory.</summary>
    Archived,
}
