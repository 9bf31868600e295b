using System;
using System.Collections.Generic;
using Lorvatec.WeighStation.Core.Identity;

namespace Lorvatec.WeighStation.Core.Model;

/// <summary>
/// A grouping of vehicles weighed separately but identified under one group.
/// Even a one-vehicle weighing rides inside a one-member group.
///
/// Immutable: a changed group is a fresh value.
/// </summary>
/// <param name="Id">Local identity that weighings link to directly.</param>
/// <param name="Number">
/// The shared remote identifier this station holds the group under - see
/// <see cref="GroupNumber"/>.
/// </param>
/// <param name="StationId">Which station owns this group.</param>
/// <param name="State">Where the group is in its lifecycle.</param>
/// <param name="BoundRemoteId">
/// Identifier of the remote facility's record this group corresponds to, if any.
/// </param>
/// <param name="ContainerCount">
/// Hoppers, bins or bags involved - <c>null</c> when not recorded.
/// </param>
/// <param name="Tare">The group's currently applied tare.</param>
/// <param name="Reference">Which field carried the remote identity.</param>
/// <param name="Fields">
/// The remaining fields as received, retained verbatim.
/// </param>
/// <param name="OpenedAt">When the station created this group.</param>
/// <param name="ClosedAt">When the group was completed, if it has been.</param>
/// <param name="PrintedAt">When a delivery note was produced, if one was.</param>
public sealed record WeighingGroup(
    Guid Id,
    GroupNumber Number,
    string StationId,
    GroupState State,
    string? BoundRemoteId,
    int? ContainerCount,
    TareContext Tare,
    string? Reference,
    IReadOnlyDictionary<string, string> Fields,
    DateTimeOffset OpenedAt,
    DateTimeOffset? ClosedAt,
    DateTimeOffset? PrintedAt
);
