using System.Collections.Generic;
using System.Linq;
using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.Core.Domain;

/// <summary>
/// The group lifecycle transition table rendered as data for the technical specification (S25:AC-2;
/// DEC-054 shape). The single source of truth for the chosen representation is the explicit transition
/// dictionary in the group lifecycle service; this mirror exists so a consumer — <see cref="FeatDocBuilder"/>,
/// the specification renderer — can list the transitions from a declared place rather than reach into the
/// service and couple the document builder to every service's private state (principle 1.8).
/// </summary>
public static class GroupTransitions
{
    /// <summary>
    /// Each (From, Command) pair must appear at most once: the dictionary below is built with
    /// ToDictionary, which throws on a duplicate key, so a repeated pair fails the type initializer
    /// and every member of this class becomes unusable. Rows with the same From and To, such as
    /// SetContainerCount or PrintLabel from Printed, allow the command without changing state.
    /// Closed accepts only PrintLabel, and Discarded has no outgoing row, so nothing is allowed
    /// from it.
    /// </summary>
    private static readonly (GroupState From, GroupCommand Command, GroupState To)[] TableEntries =
    {
        (GroupState.Prepared,  GroupCommand.BindRemote,        GroupState.Prepared),
        (GroupState.Prepared,  GroupCommand.CaptureTare,       GroupState.Weighing),
        (GroupState.Prepared,  GroupCommand.MarkOrphaned,      GroupState.Orphaned),
        (GroupState.Prepared,  GroupCommand.SetContainerCount, GroupState.Prepared),
        (GroupState.Prepared,  GroupCommand.Discard,           GroupState.Discarded),
        (GroupState.Weighing,  GroupCommand.RecordWeighing,    GroupState.Weighing),
        (GroupState.Weighing,  GroupCommand.DiscardWeighing,   GroupState.Weighing),
        (GroupState.Weighing,  GroupCommand.CorrectTare,       GroupState.Weighing),
        (GroupState.Weighing,  GroupCommand.Pause,             GroupState.Paused),
        (GroupState.Weighing,  GroupCommand.MarkOrphaned,      GroupState.Orphaned),
        (GroupState.Weighing,  GroupCommand.StartReview,       GroupState.Review),
        (GroupState.Weighing,  GroupCommand.Close,             GroupState.Closed),
        (GroupState.Weighing,  GroupCommand.SetContainerCount, GroupState.Weighing),
        (GroupState.Weighing,  GroupCommand.Discard,           GroupState.Discarded),
        (GroupState.Paused,    GroupCommand.Resume,            GroupState.Weighing),
        (GroupState.Paused,    GroupCommand.MarkOrphaned,      GroupState.Orphaned),
        (GroupState.Paused,    GroupCommand.StartReview,       GroupState.Review),
        (GroupState.Paused,    GroupCommand.SetContainerCount, GroupState.Paused),
        (GroupState.Paused,    GroupCommand.Discard,           GroupState.Discarded),
        (GroupState.Orphaned,  GroupCommand.Resume,            GroupState.Weighing),
        (GroupState.Orphaned,  GroupCommand.StartReview,       GroupState.Review),
        (GroupState.Orphaned,  GroupCommand.SetContainerCount, GroupState.Orphaned),
        (GroupState.Orphaned,  GroupCommand.Discard,           GroupState.Discarded),
        (GroupState.Review,    GroupCommand.CorrectTare,       GroupState.Review),
        (GroupState.Review,    GroupCommand.DiscardWeighing,   GroupState.Review),
        (GroupState.Review,    GroupCommand.Resume,            GroupState.Weighing),
        (GroupState.Review,    GroupCommand.Close,             GroupState.Closed),
        (GroupState.Review,    GroupCommand.SetContainerCount, GroupState.Review),
        (GroupState.Review,    GroupCommand.Discard,           GroupState.Discarded),
        (GroupState.Closed,    GroupCommand.PrintLabel,        GroupState.Printed),
        (GroupState.Printed,   GroupCommand.PrintLabel,        GroupState.Printed),
        (GroupState.Printed,   GroupCommand.Export,            GroupState.Done),
        (GroupState.Printed,   GroupCommand.Complete,          GroupState.Done),
        (GroupState.Done,      GroupCommand.PrintLabel,        GroupState.Done),
        (GroupState.Done,      GroupCommand.Export,            GroupState.Done),
    };

    /// <summary>
    /// Built once from the table so lookups need no scan; for example Target(Paused, Resume) gives
    /// Weighing, while Target(Closed, Export) finds no key and gives null.
    /// </summary>
    private static readonly Dictionary<(GroupState From, GroupCommand Command), GroupState> Targets =
        TableEntries.ToDictionary(entry => (entry.From, entry.Command), entry => entry.To);

    /// <summary>Every declared group transition as (From, Command, To) — rendered, never parsed (principle 1.8).</summary>
    public static IReadOnlyList<(GroupState From, GroupCommand Command, GroupState To)> All { get; } = TableEntries;

    /// <summary>The state a <paramref name="command"/> leads to from <paramref name="from"/>, or <c>null</c> when not allowed.</summary>
    public static GroupState? Target(GroupState from, GroupCommand command) =>
        Targets.TryGetValue((from, command), out var target) ? target : null;

    /// <summary>True when <paramref name="command"/> is declared from <paramref name="from"/>.</summary>
    public static bool IsAllowed(GroupState from, GroupCommand command) => Targets.ContainsKey((from, command));
}
