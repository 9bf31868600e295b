using Lorvatec.WeighStation.Core.Events;
using Lorvatec.WeighStation.Core.Identity;

namespace Lorvatec.WeighStation.App.Persistence;

/// <summary>
/// The append-only store for weighing groups (ADR 0008).
/// </summary>
/// <remarks>
/// Appends are transactional and single-writer: implementations serialize writers internally, no caller does.
/// </remarks>
public interface IEventStore
{
    /// <summary>
    /// Appends one group's events at their positions [0..n-1]. The first event decides the number, which must
    /// not already belong to another group. Returns this group's stream position after the append.
    /// </summary>
    Task<long> AppendAsync(
        GroupNumber number,
        IReadOnlyList<GroupEvent> events,
        bool timeUncertain,
        CancellationToken cancellationToken);

    /// <summary>
    /// All events of one group in append order, for projections and recovery. Empty if the group is unknown.
    /// </summary>
    Task<IReadOnlyList<StoredEvent>> ReadGroupAsync(Guid groupId, CancellationToken cancellationToken);

    /// <summary>
    /// The group id behind a full group number, independent of whether the group is still open; the
    /// projection makes that distinction (ADR 0024's find-by-number). Null for a number this station never
    /// issued.
    /// </summary>
    Task<Guid?> FindGroupAsync(GroupNumber number, CancellationToken cancellationToken);

    /// <summary>
    /// Groups whose latest recorded event is not a close: neither finished nor one-off closed. ADR 0018's
    /// recovery surfaces these as Orphaned once older than the configured boundary.
    /// </summary>
    Task<IReadOnlyList<Guid>> UnfinishedGroupIdsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The last <paramref name="limit"/> groups in append order, newest first.
    /// </summary>
    Task<IReadOnlyList<Guid>> RecentGroupIdsAsync(int limit, CancellationToken cancellationToken);

    /// <summary>
    /// The next gap-free counter for a calendar day, resuming above any number already in the store so that
    /// [STATION]-[JJWWD]-[COUNTER] stays unique after a reinstall.
    /// </summary>
    Task<int> NextCounterAsync(string stationCode, DateOnly date, CancellationToken cancellationToken);
}
