/*
 * Carries a flat snapshot of one group's state, timestamps, weights and accepted and rejected
 * counts.
 */
using Lorvatec.WeighStation.Core.Identity;
using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.App.Projections;

/// <summary>
/// As a positional record, equality compares every member.
/// </summary>
public sealed record GroupSummary(
    Guid Id,
    GroupNumber Number,
    GroupState State,
    string? BoundRemoteId,
    string? Reference,
    DateTimeOffset OpenedAt,
    DateTimeOffset? ClosedAt,
    DateTimeOffset? PrintedAt,
    decimal? Tare,
    decimal? TotalWeight,
    int AcceptedCount,
    int RejectedCount,
    int? ContainerCount);
