using Lorvatec.WeighStation.Core.Domain;

namespace Lorvatec.WeighStation.App.Persistence;

/// <summary>The groups a read rebuilt, and the ones it could not, with why (FR-051).</summary>
public sealed record LoadedGroups(IReadOnlyList<WeighingGroupAggregate> Groups, IReadOnlyList<UnreadableGroup> Unreadable);
