namespace Lorvatec.WeighStation.Adapters.Signal;

/// <summary>
/// Which relay sounds the siren, how long its short and long tones and the gap between them are,
/// and how long the board has to answer one command.
/// </summary>
public sealed record RelaySignalTuning(
    int Channel,
    TimeSpan ShortTone,
    TimeSpan LongTone,
    TimeSpan Gap,
    TimeSpan CommandTimeout,
    int RingBufferSize);
