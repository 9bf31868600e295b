/*
 * Sealed event record with the same shape as TareCaptured, plus a required Reason string next to
 * the TareContext.
 */
using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.Core.Events;

public sealed record TareCorrected(Guid GroupId, TareContext Tare, string Reason, DateTimeOffset At, string Actor)
    : GroupEvent(GroupId, At, Actor);
