/*
 * Gives a test its own temporary data directory, a StationPaths rooted there, and fixed station
 * options, and deletes the directory with everything in it on Dispose.
 */
using Lorvatec.WeighStation.App.Configuration;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace Lorvatec.WeighStation.Tests.App;

/// <summary>A data root of the test's own, with the options a station needs, removed afterwards.</summary>
internal sealed class TempStation : IDisposable
{
    public TempStation()
    {
        DataRoot = Directory.CreateTempSubdirectory("weighstation-").FullName;
        Paths = new StationPaths(DataRoot, AppContext.BaseDirectory);
    }

    public string DataRoot { get; }

    public StationPaths Paths { get; }

    public IOptions<StationOptions> Options { get; } = Microsoft.Extensions.Options.Options.Create(new StationOptions
    {
        StationId = "A1",
        DisplayName = "Waage 1",
        TimeZone = "Europe/Berlin",
        OrphanAfter = TimeSpan.FromHours(8),
        Database = { Path = "data/station.db" },
    });

    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open, and clearing the pools first lets
        // the recursive delete remove it.
        SqliteConnection.ClearAllPools();
        Directory.Delete(DataRoot, recursive: true);
    }
}
