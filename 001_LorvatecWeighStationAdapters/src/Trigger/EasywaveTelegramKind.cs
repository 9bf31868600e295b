namespace Lorvatec.WeighStation.Adapters.Trigger;

/// <summary>Art eines Easywave-Telegramms.</summary>
public enum EasywaveTelegramKind
{
    /// <summary>
    /// Funksignal zur Identifikation.
    /// </summary>
    Alive,

    /// <summary>
    /// Funktelegramm einer ausgelösten Funktaste bzw. eines Funksenders.
    /// </summary>
    Transmitter,

    /// <summary>
    /// Fallback for telegrams that are neither Alive nor Transmitter.
    /// </summary>
    Unknown
}
