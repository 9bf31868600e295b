/*
 * Sealed event record that carries a TareContext from the Model namespace plus the base GroupEvent
 * fields.
 */
using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.Core.Events;

public sealed record TareCaptured(Guid GroupId, TareContext Tare, DateTimeOffset At, string Actor)
    : GroupEvent(GroupId, At, Actor);
