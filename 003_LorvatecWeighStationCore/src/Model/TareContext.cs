namespace Lorvatec.WeighStation.Core.Model;

/// <summary>
/// Befüllung der Discscale. Der Anteil, der von der Indikatortara abgezogen wird,
/// ist hier entschieden — ein 160-kg-Regalwagen und ein 25-kg-Korb unterscheiden sich
/// bei gleicher Zahl um 135 kg.
///
/// Heute trägt die UI ihren Tara-Eintrag aus einer gebundenen Übergabe in den
/// aktuellen State. Gespeichert wird hier der zum Anlage-Status der Befüllung
/// eingefrorene Wert, nicht später geänderte UI-Werte.
/// </summary>
public sealed record TareContext(
    decimal        Value,
    TareSource     Source,
    TareQuality    Quality,
    DateTimeOffset CapturedAt,
    string         CapturedBy,
    string         Note          // z. B. "160 kg rollwagen" oder "EUR-Holzpalette"
);
