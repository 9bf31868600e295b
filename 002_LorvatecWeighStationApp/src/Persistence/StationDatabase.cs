using Lorvatec.WeighStation.App.Configuration;
using Microsoft.Data.Sqlite;

namespace Lorvatec.WeighStation.App.Persistence;

/// <summary>
/// The one SQLite file the remote inventory and the weighing log share (ADR 0008), named by
/// Station:Database:Path under the data root.
/// </summary>
internal static class StationDatabase
{
    public static string ConnectionString(StationPaths paths, StationOptions options)
    {
        string path = paths.InDataRoot(options.Database.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return new SqliteConnectionStringBuilder { DataSource = path }.ToString();
    }

    public static SqliteConnection Open(string connectionString)
    {
        var connection = new SqliteConnection(connectionString);
        connection.Open();
        return connection;
    }

    public static void Execute(SqliteConnection connection, string sql)
    {
        using var command = Command(connection, sql);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A command with its values as parameters; Microsoft.Data.Sqlite enlists it in the
    /// connection's open transaction, if there is one.
    /// </summary>
    public static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        return command;
    }
}
