namespace Lorvatec.WeighStation.App.Station;

using Lorvatec.WeighStation.App.Persistence;
using Lorvatec.WeighStation.Core.Model;
using Lorvatec.WeighStation.Core.Time;
using Microsoft.Extensions.Logging;

/// <summary>
/// What the remote endpoints of the API are made of.
/// </summary>
/// <remarks>
/// <para>
/// The endpoints decide about transport, not about remotes. They read the body, call in here and translate the outcome into a status code: keeping the rules
/// here is what keeps them unit-testable.
/// </para>
/// <para>
/// The rules themselves are nearly trivial. This service only reads <see cref="RemoteRegistry"/>, which holds the remotes that were heard: the callers of
/// this service do not make a remote exist there and cannot make it go away.
/// </para>
/// <para>A failed upsert is the store's constraint — the only place the name is unique — surfacing as <see cref="RemoteStoreResult.NameTaken"/>.</para>
/// </remarks>
public sealed class RemoteService
{
    private readonly RemoteStore _store;
    private readonly RemoteRegistry _heard;
    private readonly IStationClock _clock;
    private readonly ILogger<RemoteService> _log;

    public RemoteService(RemoteStore store, RemoteRegistry heard, IStationClock clock, ILogger<RemoteService> log)
    {
        _store = store;
        _heard = heard;
        _clock = clock;
        _log = log;
    }

    /// <summary>
    /// Everything the station knows about a remote: the ones with a name first, then the ones only heard.
    /// </summary>
    public async Task<IReadOnlyList<RemoteOverview>> ListAsync(CancellationToken cancellationToken)
    {
        var registered = await _store.ListAsync(cancellationToken).ConfigureAwait(false);
        // Keyed case-insensitively so a stored serial finds its traffic whatever its case.
        // ToDictionary throws on two heard entries whose serials differ only in case.
        var heard = _heard.All().ToDictionary(remote => remote.SerialNumber, StringComparer.OrdinalIgnoreCase);

        // A registered remote that was never heard has no last activity and zero presses.
        var named = registered
            .Select(remote => new RemoteOverview(
                remote.SerialNumber,
                remote.Name,
                Registered: true,
                remote.Enabled,
                remote.LearnedAt,
                remote.Note,
                LastSeen: heard.GetValueOrDefault(remote.SerialNumber)?.LastSeen,
                LastButton: heard.GetValueOrDefault(remote.SerialNumber)?.LastButton,
                Presses: heard.GetValueOrDefault(remote.SerialNumber)?.Presses ?? 0))
            .ToList();

        // Heard remotes that also appear in the store are left out here, so a serial is never
        // listed twice. The match ignores case, as the dictionary above does, so "a1b2c3" and
        // "A1B2C3" count as the same remote.
        var unnamed = heard.Values
            .Where(traffic => !registered.Any(remote => string.Equals(remote.SerialNumber, traffic.SerialNumber, StringComparison.OrdinalIgnoreCase)))
            .Select(traffic => new RemoteOverview(traffic.SerialNumber, null, Registered: false, Enabled: false, LearnedAt: null, Note: null,
                LastSeen: traffic.LastSeen, LastButton: traffic.LastButton, Presses: traffic.Presses))
            .OrderByDescending(remote => remote.LastSeen);

        // Named remotes keep the store's order; only the heard-only ones are sorted, most recent
        // first, and always come after the named ones.
        return [.. named, .. unnamed];
    }

    /// <summary>
    /// Registers a remote under a name, or renames the one that already is.
    /// </summary>
    public async Task<RemoteOutcome> SaveAsync(string serialNumber, string name, string note, CancellationToken cancellationToken)
    {
        // The trigger parser is the one validation every caller shares: six hex digits.
        if (!RemoteTrigger.TryParse($"{serialNumber}:0", out var trigger))
        {
            return RemoteOutcome.Reject("invalid-remote", $"'{serialNumber}' is not an Easywave serial number: six hex digits expected.");
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return RemoteOutcome.Reject("name-required", "A remote without a name cannot be labelled, and the label is the point.");
        }

        // The parsed trigger is passed on, not the raw string. A duplicate name is refused by the
        // store's constraint, not checked here beforehand.
        var result = await _store.SaveAsync(trigger.Value, name, note, _clock.Now, cancellationToken).ConfigureAwait(false);
        if (result == RemoteStoreResult.NameTaken)
        {
            // The name is trimmed in the message and the log; a name that is only whitespace was
            // already refused above.
            return RemoteOutcome.Reject("name-taken", $"Another remote is already called '{name.Trim()}'.");
        }

        _log.LogInformation("Remote {Serial} is registered as {Name}", trigger.Value.SerialNumber, name.Trim());
        return RemoteOutcome.Ok;
    }

    /// <summary>
    /// Enables or disables a registered remote.
    /// </summary>
    public async Task<RemoteOutcome> SetEnabledAsync(string serialNumber, bool enabled, CancellationToken cancellationToken)
    {
        // The serial goes to the store unparsed, so a malformed serial comes back as not
        // registered rather than invalid.
        var result = await _store.SetEnabledAsync(serialNumber, enabled, cancellationToken).ConfigureAwait(false);
        if (result == RemoteStoreResult.NotFound)
        {
            // An unknown serial is the only failure reported; any other store result counts as
            // success.
            return RemoteOutcome.Reject("remote-not-registered", $"No remote {serialNumber} is registered.");
        }

        _log.LogInformation("Remote {Serial} is now {State}", serialNumber, enabled ? "enabled" : "disabled");
        return RemoteOutcome.Ok;
    }

    public async Task<RemoteOutcome> DeleteAsync(string serialNumber, CancellationToken cancellationToken)
    {
        // Only the store entry is deleted; the registry keeps its traffic, so presses and last
        // activity survive the removal.
        var result = await _store.DeleteAsync(serialNumber, cancellationToken).ConfigureAwait(false);
        if (result == RemoteStoreResult.NotFound)
        {
            return RemoteOutcome.Reject("remote-not-registered", $"No remote {serialNumber} is registered.");
        }

        // A warning: a remote that gets removed from the inventory is listed again as only heard, until it is registered once more.
        _log.LogWarning("Remote {Serial} was removed from the inventory", serialNumber);
        return RemoteOutcome.Ok;
    }
}
