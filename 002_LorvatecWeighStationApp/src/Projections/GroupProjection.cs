using System;
using System.Collections.Generic;
using System.Linq;
using Lorvatec.WeighStation.Core.Domain;
using Lorvatec.WeighStation.Core.Events;
using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.App.Projections;

// The read side of the group stream, folded away from the event list.
//
// Accepted and withdrawn (discarded) weighings become screen lines ordered by Sequence.
// A rejected weighing becomes a discarded line without net weight and with zero indicator tare.
public static class GroupProjection
{
    /// <summary>
    /// Throws on a null group; the tare may be absent, and then the net and total stay null.
    /// </summary>
    public static GroupDetail ToDetail(WeighingGroupAggregate group)
    {
        ArgumentNullException.ThrowIfNull(group);

        // A missing tare leaves every line's net weight null rather than treating the tare as
        // zero.
        var tare = group.Tare?.Value;

        // Net is gross minus the group tare for every line, whatever its state. Example: gross 520
        // with tare 100 gives a net of 420.
        var weighings = group.Weighings
            .Select(w => new WeighingLine(
                w.Sequence,
                w.Id,
                w.Gross,
                tare is null ? null : w.Gross - tare.Value,
                w.IndicatorTare,
                w.Origin,
                w.ScaleStatus,
                w.AlibiReference,
                w.ContainerCount,
                w.MeasuredAt,
                w.TriggeredBy,
                w.State,
                w.Note))
            .OrderBy(w => w.Sequence)
            .ToList();

        // Rejections get their own list and are counted apart, never mixed into the weighing lines
        // or their counts.
        var rejected = group.Rejections
            .Select(r => new WeighingLine(
                r.Sequence,
                r.WeighingId,
                r.Gross,
                Weight: null,
                IndicatorTare: 0m,
                Origin: default(WeightOrigin),
                ScaleStatus: r.Status,
                AlibiReference: null,
                ContainerCount: 0,
                MeasuredAt: r.At,
                TriggeredBy: r.Actor,
                State: WeighingState.Discarded,
                Note: null))
            .OrderBy(r => r.Sequence)
            .ToList();

        // Only accepted lines count here; withdrawn lines are counted separately below.
        var accepted = weighings.Where(w => w.State == WeighingState.Accepted).ToList();

        return new GroupDetail(
            group.Id,
            group.Number,
            group.StationId,
            group.State,
            group.BoundRemoteId,
            group.Tare,
            group.Reference,
            group.Fields,
            group.OpenedAt,
            group.ClosedAt,
            group.PrintedAt,
            group.GrossTotal,
            TotalWeight(group),
            accepted.Count,
            rejected.Count,
            weighings.Count(w => w.State == WeighingState.Discarded),
            group.ContainerCount,
            AveragePerContainer(group),
            weighings,
            rejected);
    }

    public static GroupSummary ToSummary(WeighingGroupAggregate group)
    {
        ArgumentNullException.ThrowIfNull(group);

        return new GroupSummary(
            group.Id,
            group.Number,
            group.State,
            group.BoundRemoteId,
            group.Reference,
            group.OpenedAt,
            group.ClosedAt,
            group.PrintedAt,
            group.Tare?.Value,
            TotalWeight(group),
            group.Weighings.Count(w => w.State == WeighingState.Accepted),
            group.Rejections.Count,
            group.ContainerCount);
    }

    // The average over the whole group's total weight, rounded to one decimal place.
    // Only defined when a group has a total weight at all and at least one container.
    private static decimal? AveragePerContainer(WeighingGroupAggregate group)
    {
        // Null whenever the group has no tare, so a group without a tare never shows an average.
        decimal? total = TotalWeight(group);
        var containers = group.ContainerCount;

        // decimal.Round uses banker's rounding, so an exact midpoint goes to the even digit: 12.25
        // becomes 12.2. Example: total 1200 over 7 containers gives 171.428..., shown as 171.4.
        return total is not null && containers is > 0
            ? decimal.Round(total.Value / containers!.Value, 1)
            : null;
    }

    // The result of a closed group; `timeUncertain` is passed through as given.
    public static GroupResult ToResult(WeighingGroupAggregate group, bool timeUncertain)
    {
        ArgumentNullException.ThrowIfNull(group);

        // A result exists only once the group has closed; an open group throws instead of
        // returning partial figures.
        if (group.ClosedAt is not { } closedAt)
            throw new InvalidOperationException(
                $"Group {group.Number} is {group.State} and carries no result yet.");

        // With a tare present, the total weight is never null, so the later GetValueOrDefault only
        // applies to the container count, which falls back to 0.
        if (group.Tare is not { } tare)
            throw new InvalidOperationException(
                $"Group {group.Number} was closed without a tare, which the state machine does not allow.");

        // The detail is reused so the result's counts match the overview exactly.
        var detail = ToDetail(group);

        return new GroupResult(
            group.Id,
            group.Number,
            group.StationId,
            detail.TotalWeight.GetValueOrDefault(),
            tare.Value,
            detail.AcceptedCount,
            detail.RejectedCount,
            detail.ContainerCount.GetValueOrDefault(),
            group.Reference,
            group.Fields,
            group.OpenedAt,
            closedAt,
            timeUncertain);
    }

    // Gross total less the tare on each accepted weighing.
    // Null while the group has no tare.
    private static decimal? TotalWeight(WeighingGroupAggregate group)
        => group.Tare is { } tare
            ? group.GrossTotal - tare.Value * group.AcceptedCount
            : null;
}
