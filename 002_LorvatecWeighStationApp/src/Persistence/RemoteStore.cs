/*
 * Keeps the remote inventory in one table, which the constructor creates if it is absent. Every
 * call opens a fresh connection, so calls share nothing but the file. Reads run through ReadAsync,
 * which maps each row to a RegisteredRemote. SaveAsync upserts by serial, and enabling and
 * deleting go through ChangeAsync, which reports a missing serial as NotFound. A clash over a name
 * is raised by the table as a constraint error and returned as NameTaken rather than thrown.
 */
using System.Globalization;
using Lorvatec.WeighStation.App.Configuration;
using Lorvatec.WeighStation.Core.Model;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace Lorvatec.WeighStation.App.Persistence;

/// <summary>
/// The remote inventory, in the station's SQLite file beside the weighing log.
/// </summary>
/// <remarks>
/// Serials are stored upper-case and found ignoring case. A name is unique ignoring case, and the
/// table's constraint is the only place that says so: a clash comes back as
/// <see cref="RemoteStoreResult.NameTaken"/>.
/// </remarks>
public sealed class RemoteStore
{
    /// <summary>
    /// SQLite's primary result code for a constraint failure, which SqliteErrorCode holds when the
    /// name's UNIQUE rule is broken.
    /// </summary>
    private const int ConstraintViolation = 19;

    private readonly string _connectionString;

    public RemoteStore(StationPaths paths, IOptions<StationOptions> options)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(options);
        _connectionString = StationDatabase.ConnectionString(paths, options.Value);
        using var connection = StationDatabase.Open(_connectionString);
        // IF NOT EXISTS lets every start run this against an existing file. NOCASE on serial makes
        // the key lookups in FindAsync, SetEnabledAsync and DeleteAsync ignore letter case, and
        // NOCASE on name makes "Crane A" and "crane a" the same name; NOCASE folds ASCII letters
        // only.
        StationDatabase.Execute(connection, """
            CREATE TABLE IF NOT EXISTS remotes (
                serial     TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
                name       TEXT NOT NULL UNIQUE COLLATE NOCASE,
                enabled    INTEGER NOT NULL,
                learned_at TEXT NOT NULL,
                note       TEXT)
            """);
    }

    /// <summary>Every registered remote, in name order.</summary>
    public async Task<IReadOnlyList<RegisteredRemote>> ListAsync(CancellationToken cancellationToken)
    {
        await using var connection = StationDatabase.Open(_connectionString);
        await using var command = StationDatabase.Command(connection,
            "SELECT serial, name, enabled, learned_at, note FROM remotes ORDER BY name COLLATE NOCASE");
        return await ReadAsync(command, cancellationToken).ConfigureAwait(false);
    }

    public async Task<RegisteredRemote?> FindAsync(string serialNumber, CancellationToken cancellationToken)
    {
        await using var connection = StationDatabase.Open(_connectionString);
        await using var command = StationDatabase.Command(connection,
            "SELECT serial, name, enabled, learned_at, note FROM remotes WHERE serial = $serial", ("$serial", serialNumber));
        // serial is the primary key, so at most one row comes back and null means the serial is
        // not registered.
        return (await ReadAsync(command, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
    }

    /// <summary>
    /// Registers a new remote, enabled and learned now, or renames and re-notes a registered one
    /// and keeps the rest.
    /// </summary>
    public async Task<RemoteStoreResult> SaveAsync(RemoteTrigger remote, string name, string? note, DateTimeOffset learnedAt, CancellationToken cancellationToken)
    {
        await using var connection = StationDatabase.Open(_connectionString);
        // A new serial is inserted enabled, with learnedAt. A known serial has only its name and
        // note replaced, so enabled and learned_at keep their stored values: a disabled remote
        // stays disabled after a rename. The name is trimmed first, so " Crane " clashes with
        // "Crane". A null note is stored as SQL NULL, and learnedAt is written in round-trip form,
        // which ReadAsync parses back with its offset.
        await using var command = StationDatabase.Command(connection, """
            INSERT INTO remotes (serial, name, enabled, learned_at, note) VALUES ($serial, $name, 1, $learned, $note)
            ON CONFLICT (serial) DO UPDATE SET name = excluded.name, note = excluded.note
            """,
            ("$serial", remote.SerialNumber), ("$name", name.Trim()),
            ("$learned", learnedAt.ToString("O", CultureInfo.InvariantCulture)), ("$note", (object?)note ?? DBNull.Value));
        try
        {
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return RemoteStoreResult.Stored;
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == ConstraintViolation)
        {
            // The upsert absorbs a conflict over the serial, so a name already held by another
            // serial ends up here.
            return RemoteStoreResult.NameTaken;
        }
    }

    public Task<RemoteStoreResult> SetEnabledAsync(string serialNumber, bool enabled, CancellationToken cancellationToken) =>
        ChangeAsync("UPDATE remotes SET enabled = $enabled WHERE serial = $serial", cancellationToken, ("$serial", serialNumber), ("$enabled", enabled));

    public Task<RemoteStoreResult> DeleteAsync(string serialNumber, CancellationToken cancellationToken) =>
        ChangeAsync("DELETE FROM remotes WHERE serial = $serial", cancellationToken, ("$serial", serialNumber));

    /// <summary>Runs a change on one serial; no row touched means it is not registered.</summary>
    private async Task<RemoteStoreResult> ChangeAsync(string sql, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        await using var connection = StationDatabase.Open(_connectionString);
        await using var command = StationDatabase.Command(connection, sql, parameters);
        int changed = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // The WHERE matches the primary key, so changed is 0 or 1, and 0 means no such serial.
        return changed == 0 ? RemoteStoreResult.NotFound : RemoteStoreResult.Stored;
    }

    private static async Task<IReadOnlyList<RegisteredRemote>> ReadAsync(SqliteCommand command, CancellationToken cancellationToken)
    {
        var remotes = new List<RegisteredRemote>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column positions follow the SELECT lists in ListAsync and FindAsync, which must keep
            // this order. The enabled INTEGER is read as a bool and a NULL note as null.
            remotes.Add(new RegisteredRemote(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetBoolean(2),
                DateTimeOffset.Parse(reader.GetString(3), CultureInfo.InvariantCulture),
                reader.IsDBNull(4) ? null : reader.GetString(4)));
        }

        return remotes;
    }
}
