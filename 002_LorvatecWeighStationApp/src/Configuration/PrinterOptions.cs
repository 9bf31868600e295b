namespace Lorvatec.WeighStation.App.Configuration;

/// <summary>
/// Binding of the "Printer" section.
/// </summary>
public sealed class PrinterOptions : AdapterOptions
{
	/// <summary>
	/// Resolves <see cref="Template"/> to an absolute path, preferring the
	/// editable copy under <c>&lt;dataRoot&gt;/labels/</c> and falling back
	/// to the packaged default under
	/// <c>&lt;programDirectory&gt;/labels/</c>.
	/// </summary>
	public string ResolveTemplatePath(StationPaths paths)
	{
		ArgumentNullException.ThrowIfNull(paths);
		// The data-root copy wins whenever it exists, so an operator edit overrides the packaged
		// label without touching the program directory.
		string candidate = Path.Combine(paths.DataRoot, TemplateDirectory, Template);
		// The fallback path is returned without an existence check, so a template missing in both
		// places surfaces later, when the file is opened.
		return File.Exists(candidate)
			? candidate
			: Path.Combine(paths.ProgramDirectory, TemplateDirectory, Template);
	}

	/// <summary>
	/// Printer TCP port; 9100 is the usual raw printing port.
	/// </summary>
	public int Port { get; set; } = 9100;
	public string Template { get; set; } = "label-default.zpl";
	public string TemplateDirectory { get; set; } = "labels";
	public string OutputDirectory { get; set; } = "labels-out";
	/// <summary>
	/// Printer resolution in dots per inch, default 203.
	/// </summary>
	public int Dpi { get; set; } = 203;
}
