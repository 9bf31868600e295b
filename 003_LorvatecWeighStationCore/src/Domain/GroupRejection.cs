using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.Core.Domain;

/// <summary>
/// Why a weigh was refused or could not act.
/// Fields that do not apply stay null.
/// </summary>
/// <param name="Code">Rejection code.</param>
/// <param name="Detail">Human-readable detail.</param>
/// <param name="Remote">Offending remote's code, where relevant.</param>
/// <param name="Group">Group id, where relevant.</param>
/// <param name="State">Group state, where relevant.</param>
/// <param name="Tare">Established group tare, where relevant.</param>
/// <param name="Gross">Effective gross, where relevant.</param>
public sealed record GroupRejection(
    string Code,
    string Detail,
    string? Remote = null,
    string? Group = null,
    GroupState? State = null,
    decimal? Tare = null,
    decimal? Gross = null);
