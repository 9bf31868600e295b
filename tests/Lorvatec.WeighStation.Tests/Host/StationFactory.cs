using Lorvatec.WeighStation.Adapters.Simulation;
using Lorvatec.WeighStation.App.Configuration;
using Lorvatec.WeighStation.Core.Model;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;

namespace Lorvatec.WeighStation.Tests.Host;

/// <summary>
/// The station program on a test server, with simulators, a data root of its own and a clock the
/// test moves. Tests that host it share one collection, since the data root is an environment
/// variable.
/// </summary>
public sealed class StationFactory : WebApplicationFactory<Program>
{
    public StationFactory(string? stationJson = null)
    {
        DataRoot = Directory.CreateTempSubdirectory("weighstation-host-").FullName;
        if (stationJson is not null)
        {
            File.WriteAllText(Path.Combine(DataRoot, "station.json"), stationJson);
        }

        Environment.SetEnvironmentVariable(StationPaths.DataRootVariable, DataRoot);
    }

    public string DataRoot { get; }

    public FakeTimeProvider Time { get; } = new(new DateTimeOffset(2026, 12, 14, 7, 0, 0, TimeSpan.Zero));

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Puts a load on the simulated scale and lets it settle.</summary>
    public void Load(decimal gross)
    {
        Get<SimulatedScale>().PlaceLoad(gross);
        Time.Advance(TimeSpan.FromSeconds(2));
    }

    public void Press(string serial, int button = 1) => Get<SimulatedTriggerSource>().Press(new RemoteTrigger(serial, button));

    public static async Task<T> EventuallyAsync<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        T value = await read();
        for (int i = 0; i < 100 && !done(value); i++)
        {
            await Task.Delay(50);
            value = await read();
        }

        Assert.True(done(value), $"Still {value}");
        return value;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureTestServices(services => services.AddSingleton<TimeProvider>(Time));

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(DataRoot))
        {
            Directory.Delete(DataRoot, recursive: true);
        }
    }
}

[CollectionDefinition(Name)]
public sealed class HostCollection
{
    public const string Name = "hosted station";
}
