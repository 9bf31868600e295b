namespace Lorvatec.WeighStation.App.Configuration;

/// <summary>Binding of the "Database" section.</summary>
public sealed class DatabaseOptions
{
	/// <summary>The SQLite file of the weighing log, relative to the data root.</summary>
	public string Path { get; set; } = "";
}
