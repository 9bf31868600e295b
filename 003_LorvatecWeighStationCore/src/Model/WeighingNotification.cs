using System;

namespace Lorvatec.WeighStation.Core.Model;

/// <summary>
/// One inbound event from the remote facility about a <see cref="WeighingGroup"/>.
/// </summary>
/// <param name="StationId">Which station this notification is addressed to.</param>
/// <param name="GroupNumber">The facility-assigned shared remote identifier.</param>
/// <param name="GroupId">This station's own local id for the group.</param>
/// <param name="WeighingId">The id of the weighing this notification concerns.</param>
/// <param name="Sequence">Where in the group this particular notification falls.</param>
/// <param name="Gross">The gross weight.</param>
/// <param name="Tare">The notification's tare value, <c>null</c> when no tare applies.</param>
/// <param name="Net">The notification's net value, <c>null</c> when no tare applies.</param>
/// <param name="AcceptedCount">How many measurements have been accepted for this weighing.</param>
/// <param name="TriggeredBy">How the measurement that produced this notification was initiated.</param>
/// <param name="MeasuredAt">When the measurement that produced this notification occurred.</param>
public sealed record WeighingNotification(
    string StationId,
    string GroupNumber,
    Guid GroupId,
    Guid WeighingId,
    int Sequence,
    decimal Gross,
    decimal? Tare,
    decimal? Net,
    int AcceptedCount,
    string TriggeredBy,
    DateTimeOffset MeasuredAt
);
