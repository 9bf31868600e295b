namespace Lorvatec.WeighStation.App.Configuration;

/// <summary>
/// One setting the configuration surface offers. Key is its IConfiguration path; Options lists a
/// Choice setting's values.
/// </summary>
public sealed record SettingDefinition(
	SettingModule Module,
	string Key,
	string Label,
	string Description,
	SettingKind Kind,
	bool AffectsRunningStation,
	string? Hint = null,
	IReadOnlyList<string>? Options = null);
