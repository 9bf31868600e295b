namespace Lorvatec.WeighStation.App.Station;

/// <summary>
/// A code scanned at a station, handed for handling — ADR 020. A code the
/// engine cannot act on; the register does (see <see cref="Verb"/>).
/// </summary>
/// <param name="SourceId">Which scanner — a raw station scanner's serial port name, or a pad's workstation id.</param>
/// <param name="Content">What it carried, as scanned.</param>
/// <param name="Verb">
/// The prefix plugin's verb for this code, where one is loaded and decided — "WEIGH". Null until that
/// exists, and it outranks pad grammar the same way (ADR 020).
/// </param>
/// <param name="At">When it was scanned.</param>
public sealed record CodeScanned(
    string SourceId,
    string Content,
    string? Verb,
    DateTimeOffset At);
