using System.Text.Json;

namespace Lorvatec.WeighStation.Core.Model;

/// <summary>
/// Ein veröffentlichtes Ereignis – der sendeseitige Footprint des Event-Contracts (0.3.0).
///
/// Das Ereignis enthält nicht die Domäne. Es sagt, dass etwas passiert ist, wer
/// es gemeldet hat, wie es eindeutig ist und wie der Empfänger den Payload liest.
/// Statt einen Fachtypen zu serialisieren, nennt der Ereignistyp die kanonische
/// payload-Form.
///
/// Dadurch trennen sich die Monorepo-Pakete:
///
///     model    – die Sprache (Weighing, Lane, Tare ...)
///
///     publish  – der Footprint: je Kanal eine statechart
///
///     events   – die Envelope: Packung, Identität, Dedup, Ursprung
///
///     adapter  – der Transport: MQTT 3.1 heute, v5 morgen
///
/// Sequence ist je Ereignistyp monoton je Station. StationTime und TimeUncertain
/// gehören zur Envelope aller Ereignisse, auch zu lane.covered.
///
/// Nutzlasten werden unten seriell bereits heute als kanonisches JSON geführt.
/// Das Binär-Format ist ein Ersatz für MQTT 5 und gehört nicht in eine MQTT-3-Plattform.
/// </summary>
public sealed record PublishedEvent(
    string         ContractVersion,   // falls die Payload-Annahmen unten brechen
    EventChannel   Channel,
    string         EventType,         // welche Payload-Form jenseits der Channel-Struktur
    string         StationId,         // Ursprung, von der API — Trigger zeichnen ihn nur als Metadaten
    long           Sequence,          // je Ereignistyp monoton je Station; Lücken = in Syslog prüfen
    string         DedupKey,          // (StationId, Sequence) — vollständig auf der Station erzeugt
    DateTimeOffset StationTime,       // UTC-Envelope-Zeit, damit alle Kanäle je Station vergleichbar sind
    bool           TimeUncertain,     // echtes Flag aus dem heutigen PLC-Modell; die Station loggt/zeigt es
    string         PayloadJson        // bereits kanonisches JSON: Source, Model, Weighing, Tare, Container, ScaleContext
);
