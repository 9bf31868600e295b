using Lorvatec.WeighStation.Core.Domain;
using Lorvatec.WeighStation.Core.Events;
using Lorvatec.WeighStation.Core.Identity;
using Lorvatec.WeighStation.Core.Time;

namespace Lorvatec.WeighStation.App.Persistence;

/// <summary>
/// Loads <see cref="WeighingGroupAggregate"/>s from and turns accepted decisions into durable
/// truth, in that order (FR-020: decide → persist → project).
/// </summary>
public sealed class GroupRepository
{
    private readonly IEventStore _store;
    private readonly IStationClock _clock;

    public GroupRepository(IEventStore store, IStationClock clock)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(clock);
        _store = store;
        _clock = clock;
    }

    /// <summary>Rebuilds a group aggregate from its recorded events, or null when it is unknown.</summary>
    public async Task<WeighingGroupAggregate?> LoadAsync(Guid groupId, CancellationToken cancellationToken)
    {
        var stored = await _store.ReadGroupAsync(groupId, cancellationToken);
        // An empty history means the group was never recorded, so null is returned rather than
        // rehydrating from nothing.
        return stored.Count == 0 ? null : WeighingGroupAggregate.Rehydrate(stored.Select(s => s.Event));
    }

    /// <inheritdoc cref="LoadAsync(Guid, CancellationToken)"/>
    public async Task<WeighingGroupAggregate?> LoadAsync(GroupNumber number, CancellationToken cancellationToken)
    {
        var id = await _store.FindGroupAsync(number, cancellationToken);
        // A number that maps to no id yields null, matching the Guid overload.
        return id is null ? null : await LoadAsync(id.Value, cancellationToken);
    }

    /// <summary>Loads every unfinished group. (FR-009)</summary>
    public Task<LoadedGroups> LoadUnfinishedAsync(CancellationToken cancellationToken)
        => LoadManyAsync(_store.UnfinishedGroupIdsAsync(cancellationToken), cancellationToken);

    /// <summary>Loads the most recent <paramref name="limit"/> groups.</summary>
    public Task<LoadedGroups> LoadRecentAsync(int limit, CancellationToken cancellationToken)
        => LoadManyAsync(_store.RecentGroupIdsAsync(limit, cancellationToken), cancellationToken);

    /// <summary>
    /// Skips a group that no longer rehydrates rather than failing the whole read, so one damaged
    /// group cannot take the list down with it. The skip is reported, not silent — a damaged group
    /// is still a real weighing (FR-051).
    /// </summary>
    private async Task<LoadedGroups> LoadManyAsync(
        Task<IReadOnlyList<Guid>> identifiers,
        CancellationToken cancellationToken)
    {
        var ids = await identifiers;
        var groups = new List<WeighingGroupAggregate>(ids.Count);
        var unreadable = new List<UnreadableGroup>();

        foreach (var id in ids)
        {
            try
            {
                var group = await LoadAsync(id, cancellationToken);
                // A null here means the id was listed but has no events; it is dropped without
                // being reported as unreadable.
                if (group is not null)
                {
                    groups.Add(group);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                unreadable.Add(new UnreadableGroup(id, exception.Message));
            }
        }

        return new LoadedGroups(groups, unreadable);
    }

    /// <summary>
    /// The next number, taken from the store's daily counter for the station.
    /// </summary>
    public async Task<GroupNumber> NextNumberAsync(string stationCode, DateOnly localDate, CancellationToken cancellationToken)
    {
        // The counter comes from the store, so two callers for the same station and day never
        // receive the same number from this method alone.
        var counter = await _store.NextCounterAsync(stationCode, localDate, cancellationToken);
        return GroupNumber.Create(stationCode, localDate, counter);
    }

    /// <summary>
    /// Persists an accepted decision and applies it. A rejected decision touches nothing and is
    /// returned as it is. (FR-007a)
    /// </summary>
    public async Task<GroupDecision> ExecuteAsync(
        WeighingGroupAggregate group,
        GroupDecision decision,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(decision);

        // Rejected decisions return before the append, so neither the store nor the group changes.
        if (!decision.IsAccepted)
        {
            return decision;
        }

        // Append first and fold only on success: the file is the truth (FR-020), so a write that
        // fails must leave the in-memory group exactly as it was.
        await _store.AppendAsync(group.Number, decision.Events, _clock.IsUncertain, cancellationToken);

        // Events are applied in the order they were appended, so the in-memory group folds the
        // same sequence a later rehydration would read.
        foreach (var @event in decision.Events)
        {
            group.Apply(@event);
        }

        return decision;
    }

    /// <summary>
    /// Persists an accepted group-opening decision and returns the group it opens.
    /// </summary>
    public async Task<WeighingGroupAggregate?> OpenAsync(
        GroupDecision decision,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(decision);
        if (!decision.IsAccepted)
        {
            return null;
        }

        // The list pattern demands exactly one event and that it be a GroupOpened; an empty list
        // or any extra event is rejected before anything is written.
        if (decision.Events is not [GroupOpened opened])
        {
            throw new ArgumentException("Opening a group is exactly one GroupOpened.", nameof(decision));
        }

        // Appended under the number carried by the event itself, since no aggregate exists yet to
        // supply one; the group is then rebuilt from the same events that were stored.
        await _store.AppendAsync(opened.Number, decision.Events, _clock.IsUncertain, cancellationToken);
        return WeighingGroupAggregate.Rehydrate(decision.Events);
    }
}
