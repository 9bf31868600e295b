namespace Lorvatec.WeighStation.App.Configuration;

/// <summary>
/// Where this installation keeps its data (ARCHITEKTUR.md 15.11).
/// </summary>
/// <remarks>
/// Not an IOptions class on purpose: the program root needs it before the host exists, to name the
/// configuration files the host is then built from.
/// </remarks>
public sealed class StationPaths
{
    public const string DataRootVariable = "WEIGHSTATION_DATA_ROOT";

    private const string VendorFolder = "Lorvatec";
    private const string StationFolder = "WeighStation";

    public StationPaths(string dataRoot, string programDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(programDirectory);

        // Both paths are normalised once here, so the comparison and InDataRoot work on absolute
        // forms. A relative argument is resolved against the current directory at construction
        // time.
        DataRoot = Path.GetFullPath(dataRoot);
        ProgramDirectory = Path.GetFullPath(programDirectory);
    }

    public string DataRoot { get; }

    public string ProgramDirectory { get; }

    /// <summary>
    /// Whether the data root is the program directory, as it is when this part runs from a source checkout.
    /// </summary>
    public bool DataRootIsProgramDirectory => string.Equals(
        Path.TrimEndingDirectorySeparator(DataRoot),
        Path.TrimEndingDirectorySeparator(ProgramDirectory),
        StringComparison.OrdinalIgnoreCase);

    public static StationPaths Resolve(bool supervised)
    {
        var programDirectory = AppContext.BaseDirectory;
        var paths = new StationPaths(
            ComputeDataRoot(supervised, Environment.GetEnvironmentVariable(DataRootVariable), programDirectory),
            programDirectory);

        // Creates the directory when it is missing and leaves an existing one as it is. This makes
        // sure InDataRoot results have a parent before anything writes there.
        _ = Directory.CreateDirectory(paths.DataRoot);
        return paths;
    }

    /// <summary>
    /// The data root a start would take: the configured one, else per ADR 0051.
    /// </summary>
    public static string ComputeDataRoot(bool supervised, string? configured, string programDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programDirectory);

        // A configured root names the data themselves, so it decides on every host (ADR 0051).
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // Returned as given, even if relative; the constructor later makes it absolute against
            // the current directory.
            return configured;
        }

        // ARCHITEKTUR.md 15.11 and ADR 0051: a supervised run is the deployed station, so only it reaches
        // CommonApplicationData — hence `supervised`, not `OperatingSystem.IsWindows()`. An unconfigured
        // standalone run keeps the program directory.
        return supervised
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                VendorFolder,
                StationFolder)
            : programDirectory;
    }

    /// <summary>
    /// Resolves a configured path: absolute paths are kept as they are, relative ones are taken under the
    /// data root.
    /// </summary>
    public string InDataRoot(string relativeOrAbsolute)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativeOrAbsolute);
        // An absolute argument ignores DataRoot. Example: "log.db" under root "/data" becomes
        // "/data/log.db", while "/var/x.db" stays "/var/x.db".
        return Path.GetFullPath(relativeOrAbsolute, DataRoot);
    }
}
