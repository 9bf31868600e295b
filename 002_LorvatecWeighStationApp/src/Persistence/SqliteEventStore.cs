/*
 * Keeps each weighing group's events as ordered rows, together with the number each group claims
 * and per-station day counters, in tables the constructor creates if absent. Two writers change
 * the file: NextCounterAsync draws the next counter for a station and day, and AppendAsync claims
 * a group's number on its first append and adds events at the next free positions. Both hold the
 * _writer semaphore and one transaction, so within this instance they never interleave. Reads open
 * their own connection and skip the semaphore. ReadGroupAsync rebuilds each event by resolving its
 * stored type name in GroupEvent's namespace and deserializing its JSON.
 */
using System.Globalization;
using System.Text.Json;
using Lorvatec.WeighStation.App.Configuration;
using Lorvatec.WeighStation.Core.Events;
using Lorvatec.WeighStation.Core.Identity;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace Lorvatec.WeighStation.App.Persistence;

/// <summary>
/// The weighing log in the station's SQLite file (ADR 0008): one row per group that claims its
/// number, one row per event in append order, and the day counters the numbers are drawn from.
/// </summary>
/// <remarks>
/// An event is kept as its JSON beside its type's name in Core.Events, so it reads back as the same
/// record with the same values. Writers take one lock and one transaction each, as the contract
/// asks; readers do not wait for them.
/// </remarks>
public sealed class SqliteEventStore : IEventStore
{
    private const int ConstraintViolation = 19;
    /// <summary>
    /// Day text written to both groups.day and day_counters.day; both must use this one format so
    /// the union in NextCounterAsync compares like with like.
    /// </summary>
    private const string DayFormat = "yyyy-MM-dd";

    private readonly string _connectionString;
    private readonly TimeProvider _time;
    /// <summary>
    /// One permit, taken by AppendAsync and NextCounterAsync around their transactions; it orders
    /// the writers of this instance only.
    /// </summary>
    private readonly SemaphoreSlim _writer = new(1, 1);

    public SqliteEventStore(StationPaths paths, IOptions<StationOptions> options, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(time);
        _time = time;
        _connectionString = StationDatabase.ConnectionString(paths, options.Value);
        using var connection = StationDatabase.Open(_connectionString);
        // number UNIQUE lets a number belong to only one group, and the (group_id, position) key
        // forbids two events at one position. groups.counter is kept beside the number so
        // NextCounterAsync can count on from numbers already claimed.
        StationDatabase.Execute(connection, """
            CREATE TABLE IF NOT EXISTS groups (
                id      TEXT NOT NULL PRIMARY KEY,
                number  TEXT NOT NULL UNIQUE,
                station TEXT NOT NULL,
                day     TEXT NOT NULL,
                counter INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS group_events (
                group_id       TEXT NOT NULL,
                position       INTEGER NOT NULL,
                type           TEXT NOT NULL,
                payload        TEXT NOT NULL,
                time_uncertain INTEGER NOT NULL,
                recorded_at    TEXT NOT NULL,
                PRIMARY KEY (group_id, position));
            CREATE TABLE IF NOT EXISTS day_counters (
                station TEXT NOT NULL,
                day     TEXT NOT NULL,
                counter INTEGER NOT NULL,
                PRIMARY KEY (station, day));
            """);
    }

    public async Task<long> AppendAsync(GroupNumber number, IReadOnlyList<GroupEvent> events, bool timeUncertain, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(events);
        // Checked before the lock is taken: an empty list, or one that mixes groups, throws
        // ArgumentException and nothing is written.
        if (events.Count == 0 || events.Any(e => e.GroupId != events[0].GroupId))
        {
            throw new ArgumentException("An append holds the events of one group, at least one.", nameof(events));
        }

        string groupId = events[0].GroupId.ToString();
        await _writer.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = StationDatabase.Open(_connectionString);
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            // A group's first append inserts its groups row; later appends must carry the same
            // number, compared as text.
            var claimed = (string?)await ScalarAsync(connection, "SELECT number FROM groups WHERE id = $id", cancellationToken, ("$id", groupId)).ConfigureAwait(false);
            if (claimed is null)
            {
                try
                {
                    await ExecuteAsync(connection, "INSERT INTO groups (id, number, station, day, counter) VALUES ($id, $number, $station, $day, $counter)", cancellationToken,
                        ("$id", groupId), ("$number", number.ToString()), ("$station", number.StationCode),
                        ("$day", number.Date.ToString(DayFormat, CultureInfo.InvariantCulture)), ("$counter", number.Counter)).ConfigureAwait(false);
                }
                catch (SqliteException exception) when (exception.SqliteErrorCode == ConstraintViolation)
                {
                    // No row has this id, so the clash is over the number, which another group
                    // already holds.
                    throw new InvalidOperationException($"Group number {number} already belongs to another group.", exception);
                }
            }
            else if (claimed != number.ToString())
            {
                // Throwing disposes the transaction without a commit, which rolls it back, so
                // nothing from this append is stored.
                throw new InvalidOperationException($"Group {groupId} is stored under {claimed}, not {number}.");
            }

            // Positions run 0, 1, 2 with no gaps, so the count of stored events is the next free
            // position. For example, three stored events (0 to 2) and a two-event append give
            // positions 3 and 4, and 5 is returned.
            long position = (long)(await ScalarAsync(connection, "SELECT COUNT(*) FROM group_events WHERE group_id = $id", cancellationToken, ("$id", groupId)).ConfigureAwait(false))!;
            // One UTC timestamp in round-trip form stamps every event of the batch.
            string recordedAt = _time.GetUtcNow().ToString("O", CultureInfo.InvariantCulture);
            foreach (var groupEvent in events)
            {
                // The type is stored by its short name and the payload is serialized as its
                // runtime type, so every property of the record is kept. ReadGroupAsync looks the
                // name up only in GroupEvent's own namespace and assembly.
                await ExecuteAsync(connection, """
                    INSERT INTO group_events (group_id, position, type, payload, time_uncertain, recorded_at)
                    VALUES ($id, $position, $type, $payload, $uncertain, $recorded)
                    """, cancellationToken,
                    ("$id", groupId), ("$position", position++), ("$type", groupEvent.GetType().Name),
                    ("$payload", JsonSerializer.Serialize(groupEvent, groupEvent.GetType())),
                    ("$uncertain", timeUncertain), ("$recorded", recordedAt)).ConfigureAwait(false);
            }

            // An exception before this point leaves neither the groups row nor any event of this
            // call written.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // position was advanced past the last insert, so this is the group's event count after
            // the append.
            return position;
        }
        finally
        {
            _writer.Release();
        }
    }

    public async Task<IReadOnlyList<StoredEvent>> ReadGroupAsync(Guid groupId, CancellationToken cancellationToken)
    {
        await using var connection = StationDatabase.Open(_connectionString);
        await using var command = StationDatabase.Command(connection,
            "SELECT position, type, payload, time_uncertain, recorded_at FROM group_events WHERE group_id = $id ORDER BY position",
            ("$id", groupId.ToString()));
        var stored = new List<StoredEvent>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // An unknown type name stops the whole read with an exception rather than dropping
            // that event.
            Type type = typeof(GroupEvent).Assembly.GetType($"{typeof(GroupEvent).Namespace}.{reader.GetString(1)}")
                ?? throw new InvalidOperationException($"The log of group {groupId} holds an unknown event {reader.GetString(1)}.");
            stored.Add(new StoredEvent(
                reader.GetInt64(0),
                (GroupEvent)JsonSerializer.Deserialize(reader.GetString(2), type)!,
                reader.GetBoolean(3),
                DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture)));
        }

        return stored;
    }

    public async Task<Guid?> FindGroupAsync(GroupNumber number, CancellationToken cancellationToken)
    {
        await using var connection = StationDatabase.Open(_connectionString);
        var id = (string?)await ScalarAsync(connection, "SELECT id FROM groups WHERE number = $number", cancellationToken, ("$number", number.ToString())).ConfigureAwait(false);
        // number is UNIQUE, so at most one id matches.
        return id is null ? null : Guid.Parse(id);
    }

    /// <summary>Groups whose log holds no GroupCompleted, GroupExported or GroupDiscarded, oldest first.</summary>
    public Task<IReadOnlyList<Guid>> UnfinishedGroupIdsAsync(CancellationToken cancellationToken) =>
        IdsAsync("""
            SELECT id FROM groups WHERE NOT EXISTS (
                SELECT 1 FROM group_events WHERE group_id = groups.id AND type IN ($completed, $exported, $discarded))
            ORDER BY rowid
            """, cancellationToken,
            ("$completed", nameof(GroupCompleted)), ("$exported", nameof(GroupExported)), ("$discarded", nameof(GroupDiscarded)));

    /// <summary>
    /// rowid grows as groups are inserted, so descending rowid gives the most recently claimed
    /// groups first, at most limit of them.
    /// </summary>
    public Task<IReadOnlyList<Guid>> RecentGroupIdsAsync(int limit, CancellationToken cancellationToken) =>
        IdsAsync("SELECT id FROM groups ORDER BY rowid DESC LIMIT $limit", cancellationToken, ("$limit", limit));

    /// <summary>
    /// Counts on from the day's counter, or from the highest number stored for that day when that
    /// is higher, so a number is never issued twice.
    /// </summary>
    public async Task<int> NextCounterAsync(string stationCode, DateOnly date, CancellationToken cancellationToken)
    {
        // The same two parameters serve both the MAX query and the upsert.
        var parameters = new (string, object)[] { ("$station", stationCode), ("$day", date.ToString(DayFormat, CultureInfo.InvariantCulture)) };
        await _writer.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = StationDatabase.Open(_connectionString);
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            // Takes the higher of the day's stored counter and any counter a group has already
            // claimed for that day, so a number claimed without going through day_counters is
            // still skipped. For example, a stored 4 and a group holding 7 give 8.
            object? highest = await ScalarAsync(connection, """
                SELECT MAX(counter) FROM (
                    SELECT counter FROM day_counters WHERE station = $station AND day = $day
                    UNION ALL SELECT counter FROM groups WHERE station = $station AND day = $day)
                """, cancellationToken, parameters).ConfigureAwait(false);
            // With no row for the day, MAX is NULL, ScalarAsync turns it into null, and the first
            // counter is 1. SQLite integers come back as long, hence the cast.
            int next = highest is long counter ? (int)counter + 1 : 1;
            // The drawn counter is stored at once, so the next call counts on from it even if no
            // group ever claims this number.
            await ExecuteAsync(connection, """
                INSERT INTO day_counters (station, day, counter) VALUES ($station, $day, $next)
                ON CONFLICT (station, day) DO UPDATE SET counter = excluded.counter
                """, cancellationToken, [.. parameters, ("$next", next)]).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return next;
        }
        finally
        {
            _writer.Release();
        }
    }

    private async Task<IReadOnlyList<Guid>> IdsAsync(string sql, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        await using var connection = StationDatabase.Open(_connectionString);
        await using var command = StationDatabase.Command(connection, sql, parameters);
        var ids = new List<Guid>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            ids.Add(Guid.Parse(reader.GetString(0)));
        }

        return ids;
    }

    /// <summary>
    /// Turns DBNull into null, so callers test null alike for no row and for a NULL result such as
    /// MAX over no rows.
    /// </summary>
    private static async Task<object?> ScalarAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        await using var command = StationDatabase.Command(connection, sql, parameters);
        object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return value is DBNull ? null : value;
    }

    /// <summary>
    /// The changed-row count is dropped; callers learn of failures only through exceptions.
    /// </summary>
    private static async Task ExecuteAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        await using var command = StationDatabase.Command(connection, sql, parameters);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
