namespace Lorvatec.WeighStation.App.Station;

/// <summary>A tare to weigh now, or to take as typed in Value; Note says what it is, e.g. the trolley.</summary>
public sealed record TareRequest(TareAcquisition Acquisition, decimal? Value = null, string? Note = null);
