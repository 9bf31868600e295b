namespace Lorvatec.WeighStation.App.Station;

/// <summary>
/// A button on a presence setter was pressed. The observation only — what the
/// press means is the engine's question.
/// </summary>
/// <param name="SerialNumber">The setter's serial number.</param>
/// <param name="Button">The button, 1–7, where the physical layout is known.</param>
/// <param name="At">When the hub received it.</param>
/// <param name="Known">False when a serial or button the register has not been told about arrived.</param>
/// <param name="Name">The button's mark, where the register names it — "start batch", "nulstil stykvægt".</param>
public sealed record RemotePress(
    string SerialNumber,
    int Button,
    DateTimeOffset At,
    bool Known,
    string Name);
