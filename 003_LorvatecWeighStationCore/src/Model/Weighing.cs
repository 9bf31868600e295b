using System.Text.Json;

namespace Lorvatec.WeighStation.Core.Model;

/// <summary>
/// Die persistierte Befüllung. Dies ist der transportneutrale Teil: die Datensammlerin
/// hält <see cref="Weighing"/>, was durch Wägung und Tara entschieden wurde. Als JSON
/// serialisiert erzeugt dies später <c>payload</c> des Contract-Footprints, die Quelle
/// für <c>Scaleevent</c> und die terminale Antwort von <c>PrintWeighing</c> nach Abschluss.
///
/// Die draußen gemappte Felderschicht entsteht bewusst nicht hier. Alias-Umsetzung und
/// Override-Trigger gehören an die Schnittstellengrenze.
/// </summary>
public sealed record Weighing(
    Guid           Id,           // per API-POST erzeugt
    Guid           GroupId, 
    int            Sequence,
    decimal        Gross,
    decimal        IndicatorTare,
    WeightOrigin   Origin,
    ScaleStatus    ScaleStatus,
    string?        AlibiReference,  // auf der Trucking-Seite erzeugt — hier kommt also ggf. erst im Nachhinein ein Update darauf
    DateTimeOffset MeasuredAt,
    string         TriggeredBy,  // CommandSource der API-Anfrage
    int?           ContainerCount,
    WeighingState  State,        // vom Bus folgt effektiv stets Completed; die Wäge-State mit 'C' sendet nur final bei erfolgreicher Messung
    string?        Note
);
