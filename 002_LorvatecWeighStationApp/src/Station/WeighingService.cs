using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Lorvatec.WeighStation.App.Configuration;
using Lorvatec.WeighStation.App.Labels;
using Lorvatec.WeighStation.App.Persistence;
using Lorvatec.WeighStation.App.Projections;
using Lorvatec.WeighStation.Core.Domain;
using Lorvatec.WeighStation.Core.Events;
using Lorvatec.WeighStation.Core.Identity;
using Lorvatec.WeighStation.Core.Model;
using Lorvatec.WeighStation.Core.Ports;
using Lorvatec.WeighStation.Core.Time;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Lorvatec.WeighStation.App.Station;

/// <summary>
/// The station's one brain. It owns the groups that are still in flight, in
/// memory, so a button press never waits for the database; every change is
/// written through <see cref="GroupRepository"/> before the caller is told it
/// happened. Protocol, view and scheduler all stop here.
/// </summary>
/// <remarks>
/// <para>
/// Mutators take a lock. The station processes one weighing at a time — the
/// same rule the scale expects — and a button press that races a label print
/// must not see half a group.
/// </para>
/// <para>
/// Once <see cref="LoadAsync"/> has run, <see cref="ResolveAsync"/> serves
/// every read that concerns a group which was live at start-up from this set,
/// so a press that raced a close can never act on a snapshot that was
/// superseded while it was loading. Only a group the service never held at
/// all — one that was already closed when the station started, say — is read
/// from the database, inside the same lock. <see cref="LoadAsync"/> has to run
/// first; a service that was never loaded refuses to answer rather than
/// pretend the day is empty.
/// </para>
/// <para>
/// Only weighing groups reach this service. Remote inventory and its enabled
/// flag belong to the inventory pages and are never written from here.
/// </para>
/// </remarks>
public sealed class WeighingService
{
    private readonly GroupRepository _groups;
    private readonly IScale _scale;
    private readonly ISignalDevice _signal;
    private readonly ILabelPrinter _printer;
    private readonly LabelRenderer _labels;
    private readonly IStationClock _clock;
    private readonly IStationNotifier _notifier;
    private readonly RemoteRegistry _remotes;
    private readonly RemoteStore _inventory;
    private readonly ClosingWindow _closing;
    private readonly IWeighingWebhookQueue _webhook;
    private readonly StationOptions _options;
    private readonly ILogger<WeighingService> _log;
    private readonly string _version;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<Guid, WeighingGroupAggregate> _live = new();
    private bool _loaded;

    public WeighingService(
        GroupRepository groups,
        IScale scale,
        ISignalDevice signal,
        ILabelPrinter printer,
        LabelRenderer labels,
        IStationClock clock,
        IStationNotifier notifier,
        RemoteRegistry remotes,
        RemoteStore inventory,
        ClosingWindow closing,
        IWeighingWebhookQueue webhook,
        IOptions<StationOptions> options,
        ILogger<WeighingService> log,
        string version)
    {
        ArgumentNullException.ThrowIfNull(options);
        _groups = groups;
        _scale = scale;
        _signal = signal;
        _printer = printer;
        _labels = labels;
        _clock = clock;
        _notifier = notifier;
        _remotes = remotes;
        _inventory = inventory;
        _closing = closing;
        _webhook = webhook;
        _options = options.Value;
        _log = log;
        _version = version;
    }

    /// <summary>
    /// Put the day's unfinished groups back in memory. The host calls this once,
    /// before any surface reads; every read afterwards is served from there, so
    /// a press that raced a close can never act on a superseded snapshot.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        // LoadAsync clears the live set before filling it, so a second call replaces the set
        // rather than merging into it.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            LoadedGroups loaded = await _groups.LoadUnfinishedAsync(cancellationToken).ConfigureAwait(false);
            _live.Clear();
            foreach (WeighingGroupAggregate group in loaded.Groups)
            {
                _live[group.Id] = group;
            }
            _loaded = true;
            _log.LogInformation("{Count} weighing groups are live after start-up", _live.Count);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Every group that is still weighing or in hand, oldest first.</summary>
    public async Task<IReadOnlyList<GroupDetail>> ListLiveAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The collection expression materialises the list while the gate is held, so no caller
            // enumerates the dictionary after it is released.
            IReadOnlyList<GroupDetail> result = [.. _live.Values
                .Where(static group => group.State is not (GroupState.Printed or GroupState.Done))
                .OrderBy(static group => group.OpenedAt)
                .Select(GroupProjection.ToDetail)];
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The most recent groups as the repository returns them — what the view
    /// lists. A group that is still held in memory is shown as it stands there.
    /// </summary>
    public async Task<IReadOnlyList<GroupSummary>> ListRecentAsync(int limit, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        Dictionary<Guid, GroupSummary> live;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The live groups are snapshotted under the gate and the repository read runs outside
            // it. The database query does not hold up presses, and a group held in memory
            // overrides its stored copy.
            live = _live.ToDictionary(static entry => entry.Key, static entry => GroupProjection.ToSummary(entry.Value));
        }
        finally
        {
            _gate.Release();
        }
        LoadedGroups stored = await _groups.LoadRecentAsync(limit, cancellationToken).ConfigureAwait(false);
        foreach (UnreadableGroup unreadable in stored.Unreadable)
        {
            _log.LogError("Group {Id} could not be read for the group list: {Reason}", unreadable.GroupId, unreadable.Reason);
        }
        IReadOnlyList<GroupSummary> result = [.. stored.Groups.Select(group =>
            live.TryGetValue(group.Id, out GroupSummary? current) ? current : GroupProjection.ToSummary(group))];
        return result;
    }

    public async Task<GroupDetail?> FindAsync(GroupNumber number, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            WeighingGroupAggregate? group = await ResolveAsync(number, cancellationToken).ConfigureAwait(false);
            return group is null ? null : GroupProjection.ToDetail(group);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Every remote that has pressed on this station since it started.
    /// </summary>
    public IReadOnlyList<KnownRemote> KnownRemotes() => _remotes.All();

    /// <summary>
    /// Open a group from its opening input. A remote serial names the remote;
    /// <c>null</c> leaves the group waiting for its first press, which will
    /// bind a remote there and then.
    /// </summary>
    public async Task<CommandOutcome> OpenGroupAsync(OpenGroupRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DateTimeOffset now = _clock.Now;
            // A blank or whitespace serial is treated the same as null: the group opens waiting
            // for a press.
            if (string.IsNullOrWhiteSpace(request.RemoteSerial))
            {
                // A group is still waiting for its first press: it already owns
                // the task, so a manual open here would mint a number the day
                // cannot reach and open a second group for it.
                WeighingGroupAggregate? waiting = Waiting();
                if (waiting is not null)
                {
                    return CommandOutcome.Reject(new GroupRejection(
                        "group-waiting-for-remote",
                        $"Group {waiting.Number} is still waiting for its remote. Press its button, or discard it.",
                        Group: waiting.Number.ToString()));
                }
                return await OpenAcceptedAsync(request, remote: null, now, carriedTare: null, cancellationToken)
                    .ConfigureAwait(false);
            }

            string serial = request.RemoteSerial!;
            // A refusal must not mint a number: the group would never open yet
            // still move the sequence on, and the next group would open out of
            // order.
            if (!RemoteTrigger.TryParse($"{serial}:0", out _))
            {
                return CommandOutcome.Reject("value-out-of-range", $"'{serial}' is not an Easywave serial number.");
            }
            GroupRejection? refusal = await CheckRemoteAsync(serial, cancellationToken).ConfigureAwait(false);
            return refusal is not null
                ? CommandOutcome.Reject(refusal)
                : await OpenAcceptedAsync(request, serial.ToUpperInvariant(), now, carriedTare: null, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A remote may open a group only while the station knows it and lets it
    /// be used, and only while no other group holds it: two open groups behind
    /// one transmitter would see each other's presses.
    /// </summary>
    private async Task<GroupRejection?> CheckRemoteAsync(string serial, CancellationToken cancellationToken)
    {
        RegisteredRemote? registered = await _inventory.FindAsync(serial, cancellationToken).ConfigureAwait(false);
        if (registered is null)
        {
            return new GroupRejection(
                "remote-not-registered",
                $"Remote {serial} is not registered at this station. Press its button once and learn it in the admin view.");
        }
        if (!registered.Enabled)
        {
            return new GroupRejection("remote-disabled", $"Remote {registered.Name} ({serial}) is switched off.");
        }
        WeighingGroupAggregate? holder = HeldBy(serial);
        return holder is null
            ? null
            : new GroupRejection(
                "remote-already-bound",
                $"Remote {serial} already drives group {holder.Number} ({holder.State}). Close that group first, or take another transmitter.",
                registered.Name, Group: holder.Number.ToString());
    }

    private async Task<CommandOutcome> OpenAcceptedAsync(OpenGroupRequest request, string? remote, DateTimeOffset now, TareContext? carriedTare, CancellationToken cancellationToken)
    {
        // The day for numbering comes from the clock's own offset (DateTimeOffset.DateTime), not
        // UTC. Just after local midnight, the new day's sequence is therefore used.
        GroupNumber number = await _groups.NextNumberAsync(_options.StationId, DateOnly.FromDateTime(now.DateTime), cancellationToken).ConfigureAwait(false);
        GroupDecision decision = WeighingGroupAggregate.Open(
            Guid.CreateVersion7(), number, _options.StationId, boundRemoteId: remote,
            request.Reference, request.Fields, now, actor: "station");
        if (!decision.IsAccepted)
        {
            return CommandOutcome.Reject(decision.Rejection!);
        }
        WeighingGroupAggregate? group = await _groups.OpenAsync(decision, cancellationToken).ConfigureAwait(false);
        if (group is null)
        {
            return CommandOutcome.Reject("illegal-transition", "The group could not be opened.");
        }
        // The group enters the live set before the container count and tare steps, so it stays
        // tracked even if those steps are refused.
        _live[group.Id] = group;
        _log.LogInformation("Weighing group {Number} opened, remote {Remote}", group.Number, group.BoundRemoteId ?? "waiting for a press");

        if (request.ContainerCount is { } count)
        {
            // A refused container count is dropped without a message; the group stays open without
            // it.
            GroupDecision containers = group.SetContainerCount(count, now, actor: "station");
            if (containers.IsAccepted)
            {
                await _groups.ExecuteAsync(group, containers, cancellationToken).ConfigureAwait(false);
            }
        }
        // A fresh open stands as the new live group: whatever a previous
        // session left in the indicator's tare cell is somebody else's trolley.
        await ClearIndicatorTareAsync(group.Number, cancellationToken).ConfigureAwait(false);

        // A tare carried over from the group closed a moment ago is captured
        // as the new group's tare, so the next lift comes up net.
        if (carriedTare is not null)
        {
            // The carried tare is applied after CLEAR, so the indicator's own tare cell cannot
            // stack on top of it.
            GroupDecision taken = group.CaptureTare(carriedTare, now, actor: "station");
            if (taken.IsAccepted)
            {
                await _groups.ExecuteAsync(group, taken, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                _log.LogWarning("Group {Number} was opened without the carried tare: {Code} — {Detail}",
                    group.Number, taken.Rejection!.Code, taken.Rejection!.Detail);
            }
        }

        return await AcceptAsync(group, cancellationToken).ConfigureAwait(false);
    }

    public Task<CommandOutcome> SetContainerCountAsync(GroupNumber number, int? count, CancellationToken cancellationToken) =>
        ExecuteAsync(number, (group, now) => Task.FromResult(group.SetContainerCount(count, now, actor: "station")), cancellationToken);

    /// <summary>Measure the tare or take it as typed.</summary>
    public Task<CommandOutcome> CaptureTareAsync(GroupNumber number, TareRequest request, CancellationToken cancellationToken) =>
        ExecuteAsync(number, async (group, now) =>
        {
            TareSource source = request.Acquisition == TareAcquisition.Weighed ? TareSource.Measured : TareSource.Entered;
            TareAttempt attempt = await ReadTareAsync(request, source, now, cancellationToken).ConfigureAwait(false);
            return attempt.Tare is null ? GroupDecision.Reject(attempt.Failure!) : group.CaptureTare(attempt.Tare, now, actor: "station");
        }, cancellationToken);

    public Task<CommandOutcome> CloseAsync(GroupNumber number, CancellationToken cancellationToken) =>
        ExecuteAsync(number,
            (group, now) => Task.FromResult(group.Close(now, actor: "station")),
            cancellationToken,
            signal: SignalKind.GroupClosed);

    public Task<CommandOutcome> DiscardAsync(GroupNumber number, string reason, CancellationToken cancellationToken) =>
        ExecuteAsync(number, (group, now) => Task.FromResult(group.Discard(reason, now, actor: "station")), cancellationToken);

    public Task<CommandOutcome> PauseAsync(GroupNumber number, string reason, CancellationToken cancellationToken) =>
        ExecuteAsync(number, (group, now) => Task.FromResult(group.Pause(reason, now, actor: "station")), cancellationToken);

    public Task<CommandOutcome> ResumeAsync(GroupNumber number, CancellationToken cancellationToken) =>
        ExecuteAsync(number, (group, now) => Task.FromResult(group.Resume(now, actor: "station")), cancellationToken);

    public Task<CommandOutcome> StartReviewAsync(GroupNumber number, CancellationToken cancellationToken) =>
        ExecuteAsync(number, (group, now) => Task.FromResult(group.StartReview(now, actor: "station")), cancellationToken);

    /// <summary>Replace the tare, measured or typed as <see cref="CaptureTareAsync"/> takes it, with the reason on record.</summary>
    public Task<CommandOutcome> CorrectTareAsync(GroupNumber number, TareRequest request, string reason, CancellationToken cancellationToken) =>
        ExecuteAsync(number, async (group, now) =>
        {
            TareSource source = request.Acquisition == TareAcquisition.Weighed ? TareSource.Measured : TareSource.Entered;
            TareAttempt attempt = await ReadTareAsync(request, source, now, cancellationToken).ConfigureAwait(false);
            return attempt.Tare is null ? GroupDecision.Reject(attempt.Failure!) : group.CorrectTare(attempt.Tare, reason, now, actor: "station");
        }, cancellationToken);

    /// <summary>Withdraw the lift at <paramref name="sequence"/>; it stays listed and counts towards nothing.</summary>
    public Task<CommandOutcome> DiscardWeighingAsync(GroupNumber number, int sequence, string reason, CancellationToken cancellationToken) =>
        ExecuteAsync(number, (group, now) => Task.FromResult(group.DiscardWeighing(sequence, reason, now, actor: "station")), cancellationToken);

    public Task<CommandOutcome> ExportAsync(GroupNumber number, string sink, CancellationToken cancellationToken) =>
        ExecuteAsync(number, (group, now) => Task.FromResult(group.Export(sink, now, actor: "station")), cancellationToken);

    /// <summary>
    /// Mark every live group that has stood open longer than Station:OrphanAfter as orphaned,
    /// where the transition table lets it be, and tell the surfaces (ADR 0018). The host runs this
    /// after <see cref="LoadAsync"/> and then once a minute.
    /// </summary>
    public async Task MarkOrphanedAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DateTimeOffset now = _clock.Now;
            foreach (WeighingGroupAggregate group in _live.Values.ToList())
            {
                if (!GroupTransitions.IsAllowed(group.State, GroupCommand.MarkOrphaned) || now - group.OpenedAt <= _options.OrphanAfter)
                {
                    continue;
                }

                await _groups.ExecuteAsync(group, group.MarkOrphaned(now, actor: "station"), cancellationToken).ConfigureAwait(false);
                Track(group);
                _log.LogWarning("Group {Number} has been open since {OpenedAt} and is marked orphaned", group.Number, group.OpenedAt);
                await NotifyAsync(group, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Render without consuming the label number.</summary>
    public async Task<LabelPreview?> PreviewLabelAsync(GroupNumber number, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            WeighingGroupAggregate? group = await ResolveAsync(number, cancellationToken).ConfigureAwait(false);
            if (group is null)
            {
                return null;
            }
            RenderedLabel label = Render(group);
            return new LabelPreview(group.Number, label.Zpl, label.Png);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Print the thermal label for a group and record that it is printed, then
    /// ask the printer how it came out. <see cref="WeighingGroupAggregate.Complete"/>
    /// is the deliberate point of no return, so it runs only once the label
    /// reached the printer and the printer reports itself healthy: a print that
    /// never reached the device, or a printer that paused or ran out of paper,
    /// leaves the group open and reprintable.
    /// </summary>
    public async Task<PrintOutcome> PrintLabelAsync(GroupNumber number, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            WeighingGroupAggregate? group = await ResolveAsync(number, cancellationToken).ConfigureAwait(false);
            if (group is null)
            {
                return new PrintOutcome(null, new GroupRejection("weighing-not-found", $"No group {number}."));
            }
            DateTimeOffset now = _clock.Now;
            // The printed mark is persisted and announced before the printer is contacted. A
            // printer failure therefore leaves the group marked printed but not completed, and it
            // can be printed again.
            GroupDecision marked = group.PrintLabel(now, actor: "station");
            if (!marked.IsAccepted)
            {
                return new PrintOutcome(null, marked.Rejection);
            }
            RenderedLabel label = Render(group);
            await _groups.ExecuteAsync(group, marked, cancellationToken).ConfigureAwait(false);
            Track(group);
            await NotifyAsync(group, cancellationToken).ConfigureAwait(false);
            try
            {
                await _printer.PrintAsync(label.Zpl, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or UnauthorizedAccessException)
            {
                _log.LogError(ex, "Label for {Number} could not be printed", group.Number);
                return new PrintOutcome(
                    GroupProjection.ToDetail(group),
                    new GroupRejection("printer-unreachable",
                        $"The printer did not take the label for {group.Number}. The group is marked printed and can be reprinted: {ex.Message}"),
                    (_printer as IDeviceAdapter)?.Health);
            }
            _log.LogInformation("Label for {Number} sent to the printer, {Bytes} characters", group.Number, label.Zpl.Length);

            DeviceHealth? health = await AskPrinterAsync(cancellationToken).ConfigureAwait(false);
            // A null health (the printer did not answer the query) counts as not healthy, so the
            // group stays open.
            if (health?.State == DeviceState.Healthy)
            {
                await CompleteAsync(group, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                _log.LogWarning("Group {Number} stays open: the printer answered {State}", group.Number, health is null ? "nothing" : health.State.ToString());
            }
            return new PrintOutcome(GroupProjection.ToDetail(group), Rejection: null, health);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Close the group and print its label — the normal end of a group.</summary>
    public async Task<PrintOutcome> CloseAndPrintAsync(GroupNumber number, CancellationToken cancellationToken)
    {
        // SemaphoreSlim is not reentrant, so CloseAsync and PrintLabelAsync each take and release
        // the gate themselves. Holding it across both calls would deadlock. Other callers can
        // therefore run between the close and the print.
        CommandOutcome closed = await CloseAsync(number, cancellationToken).ConfigureAwait(false);
        if (!closed.IsAccepted)
        {
            return new PrintOutcome(closed.Group, closed.Rejection);
        }
        return await PrintLabelAsync(number, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Complete a group whose label is out, and tell the surfaces.</summary>
    private async Task CompleteAsync(WeighingGroupAggregate group, CancellationToken cancellationToken)
    {
        GroupDecision completed = group.Complete(_clock.Now, actor: "station");
        if (!completed.IsAccepted)
        {
            return;
        }
        await _groups.ExecuteAsync(group, completed, cancellationToken).ConfigureAwait(false);
        Track(group);
        await NotifyAsync(group, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Act on trigger bytes from a remote — physical serial or TCP bridge. A
    /// group that was waiting for a remote binds it now and the press itself
    /// goes no further: binding a remote is not weighing it. Every other
    /// trigger arrives with the remote's serial number and goes the same way:
    /// capture once, apply to the open group it drives. A trigger names no
    /// group — the bytes carry a serial, not a number — so a remote always
    /// works the one group bound to it, whatever number is on screen.
    /// </summary>
    public async Task HandleTriggerAsync(InputEvent input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        // An unreadable payload is only logged, with no refusal signal, because there is no serial
        // to record or announce.
        if (!RemoteTrigger.TryParse(input.Payload, out RemoteTrigger? remote))
        {
            _log.LogWarning("Trigger from {Source} carries an unreadable payload '{Payload}'", input.SourceId, input.Payload);
            return;
        }
        // The press is recorded and announced before any check, so refused and unknown remotes
        // still show up in KnownRemotes and on the control page.
        _remotes.Record(remote.Value, input.At);
        await AnnouncePressAsync(remote.Value, input.At, cancellationToken).ConfigureAwait(false);

        // While the station waits for a closing card, the press answers it first.
        ClosingIntent? intent = _closing.Intent;
        // The closing intent is checked before this method takes the gate, because
        // CloseFromTriggerAsync and the calls it makes acquire the gate on their own. If the close
        // does not happen, the press falls through and is handled as a lift.
        if (intent is not null && await CloseFromTriggerAsync(input, remote.Value.SerialNumber, intent.Value, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Only a group that waits for the scale or is weighing takes a lift.
            string serial = remote.Value.SerialNumber;
            // Serials are compared ignoring case, matching the upper-cased serials stored when a
            // group opens.
            WeighingGroupAggregate? group = _live.Values.FirstOrDefault(candidate =>
                string.Equals(candidate.BoundRemoteId, serial, StringComparison.OrdinalIgnoreCase)
                && candidate.State is GroupState.Prepared or GroupState.Weighing);

            if (group is null)
            {
                // A remote bound to a group in any other unfinished state is refused here. It
                // never falls through to binding a waiting group, so one remote cannot drive two
                // groups.
                WeighingGroupAggregate? held = HeldBy(serial);
                if (held is not null)
                {
                    await RefuseTriggerAsync(input, new GroupRejection(
                        "group-not-weighing", $"Group {held.Number} is {held.State} and takes no lift.",
                        Group: held.Number.ToString(), State: held.State), cancellationToken).ConfigureAwait(false);
                    return;
                }

                WeighingGroupAggregate? waiting = Waiting();
                if (waiting is not null)
                {
                    await BindFromTriggerAsync(input, waiting, serial, cancellationToken).ConfigureAwait(false);
                    return;
                }

                await RefuseTriggerAsync(input, "remote-not-bound", $"Remote {serial} is bound to no open group.", cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            WeightSample sample;
            try
            {
                sample = await _scale.CaptureAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsDeviceSilent(ex))
            {
                _log.LogError(ex, "Group {Number}: the scale did not answer a trigger", group.Number);
                await RefuseTriggerAsync(input, "scale-unreachable",
                    $"The scale did not answer, so nothing was weighed for group {group.Number}: {ex.Message}",
                    cancellationToken).ConfigureAwait(false);
                return;
            }

            // A sample still in motion is refused before the group sees it, so neither a tare nor
            // a lift is recorded from it.
            if (sample.Status == ScaleStatus.Motion)
            {
                await RefuseTriggerAsync(input, "weight-not-settled", $"The load was still moving, so nothing was weighed for group {group.Number}.", cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            // The first press on a group with no tare takes the tare instead of a lift. A group
            // that already carries a tare, for example one carried over, weighs from its first
            // press.
            GroupDecision decision = group.State == GroupState.Prepared && group.Tare is null
                ? TareFromTrigger(group, sample, serial)
                : group.RecordWeighing(sample, serial, containerCount: null, at: _clock.Now);

            if (!decision.IsAccepted)
            {
                await RefuseTriggerAsync(input, decision.Rejection!, cancellationToken, sample.Status).ConfigureAwait(false);
                return;
            }

            await _groups.ExecuteAsync(group, decision, cancellationToken).ConfigureAwait(false);
            Track(group);
            // An accepted decision can still contain a WeighingRejected event, so the refusal
            // signal depends on the events, not on IsAccepted.
            bool tared = decision.Events.OfType<TareCaptured>().Any();
            bool rejected = decision.Events.OfType<WeighingRejected>().Any();
            foreach (WeighingAccepted accepted in decision.Events.OfType<WeighingAccepted>())
            {
                // One webhook item is queued per accepted weighing, and only after the decision is
                // persisted. Net is gross minus the group tare, for example 412.5 − 32.5 = 380 kg;
                // with no tare, both tare and net are null.
                _webhook.Enqueue(ToNotification(group, accepted));
            }
            // A non-zero indicator tare only raises a warning; the sample is still recorded.
            if (sample.IndicatorTare != 0m)
            {
                _log.LogWarning("Group {Number}: the indicator reports a hand tare of {Tare} kg, gross was reconstructed", group.Number, sample.IndicatorTare);
            }
            await _signal.SignalAsync(rejected ? RefusalSignal(sample.Status) : SignalKind.Accepted, cancellationToken).ConfigureAwait(false);
            await NotifyAsync(group, cancellationToken).ConfigureAwait(false);
            if (tared)
            {
                _log.LogInformation("Group {Number}: the first press took the tare, {Tare} kg, {Status}", group.Number, sample.Gross, sample.Status);
            }
            else
            {
                // The lift number counts accepted and rejected lifts together, after this one was
                // added. The third press following two accepted lifts logs as 3.
                _log.LogInformation("Group {Number}: lift {Sequence} {Verdict}, {Status}, gross {Gross} kg",
                    group.Number, group.Weighings.Count + group.Rejections.Count,
                    rejected ? "rejected" : "accepted", sample.Status, sample.Gross);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The live group a remote drives, if it has bound itself to one.</summary>
    private WeighingGroupAggregate? HeldBy(string serial) =>
        _live.Values.FirstOrDefault(group =>
            string.Equals(group.BoundRemoteId, serial, StringComparison.OrdinalIgnoreCase)
            && group.State is not (GroupState.Printed or GroupState.Done));

    /// <summary>
    /// The live group waiting for its first press to bind a remote, if any:
    /// <see cref="HandleTriggerAsync"/> attaches an unbound serial here rather
    /// than refusing it.
    /// </summary>
    private WeighingGroupAggregate? Waiting() =>
        _live.Values.FirstOrDefault(group => group.BoundRemoteId is null && group.State == GroupState.Prepared);

    /// <summary>
    /// Bind a waiting group to the remote that pressed. A serial nobody
    /// admitted and a disabled remote do not drive a group, even one that is
    /// waiting for its first press.
    /// </summary>
    private async Task BindFromTriggerAsync(InputEvent input, WeighingGroupAggregate group, string serial, CancellationToken cancellationToken)
    {
        RegisteredRemote? registered = await _inventory.FindAsync(serial, cancellationToken).ConfigureAwait(false);
        if (registered is null)
        {
            await RefuseTriggerAsync(input, "remote-not-registered",
                $"Remote {serial} is not registered at this station, so group {group.Number} was not bound to it.", cancellationToken)
                .ConfigureAwait(false);
            return;
        }
        if (!registered.Enabled)
        {
            await RefuseTriggerAsync(input, "remote-disabled",
                $"Remote {registered.Name} ({serial}) is switched off, so group {group.Number} was not bound to it.", cancellationToken)
                .ConfigureAwait(false);
            return;
        }
        // The pressing serial is passed as the cause, so the binding is attributed to the remote
        // rather than to "station".
        GroupDecision decision = group.BindRemote(serial, _clock.Now, actor: serial);
        if (!decision.IsAccepted)
        {
            await RefuseTriggerAsync(input, decision.Rejection!, cancellationToken).ConfigureAwait(false);
            return;
        }
        await _groups.ExecuteAsync(group, decision, cancellationToken).ConfigureAwait(false);
        Track(group);
        _log.LogInformation("Group {Number} is now bound to remote {Name} ({Serial}) by a press", group.Number, registered.Name, serial);
        await _signal.SignalAsync(SignalKind.Accepted, cancellationToken).ConfigureAwait(false);
        await NotifyAsync(group, cancellationToken).ConfigureAwait(false);
    }

    private GroupDecision TareFromTrigger(WeighingGroupAggregate group, WeightSample sample, string serial)
    {
        DateTimeOffset now = _clock.Now;
        // A sample that is settled but not accepted (for example, an overload) is refused, and the
        // group stays waiting for another tare press.
        if (!sample.Accepted)
        {
            return GroupDecision.Reject("tare-not-taken", $"The indicator reported {sample.Status}, so no tare was taken. The group stays prepared for another press.");
        }
        // The remote's serial is recorded as the actor, unlike tares taken from the screens, which
        // use "station".
        var context = new TareContext(sample.Gross, TareSource.Measured, TareQuality.Captured, now, CapturedBy: serial, Note: $"taken by the first press, {sample.Status}, {sample.Origin}");
        return group.CaptureTare(context, now, actor: serial);
    }

    private async Task<CommandOutcome> ExecuteAsync(
        GroupNumber number,
        Func<WeighingGroupAggregate, DateTimeOffset, Task<GroupDecision>> command,
        CancellationToken cancellationToken,
        SignalKind? signal = null)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            WeighingGroupAggregate? group = await ResolveAsync(number, cancellationToken).ConfigureAwait(false);
            if (group is null)
            {
                return CommandOutcome.Reject("weighing-not-found", $"No group {number}.");
            }

            // The command runs under the gate with one timestamp for the whole decision. A command
            // that talks to the scale keeps other presses waiting until it returns.
            GroupDecision decision = await command(group, _clock.Now).ConfigureAwait(false);
            if (!decision.IsAccepted)
            {
                return CommandOutcome.Reject(decision.Rejection!);
            }

            await _groups.ExecuteAsync(group, decision, cancellationToken).ConfigureAwait(false);
            Track(group);
            if (signal is { } kind)
            {
                await _signal.SignalAsync(kind, cancellationToken).ConfigureAwait(false);
            }
            return await AcceptAsync(group, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<CommandOutcome> AcceptAsync(WeighingGroupAggregate group, CancellationToken cancellationToken)
    {
        await NotifyAsync(group, cancellationToken).ConfigureAwait(false);
        return CommandOutcome.Accept(GroupProjection.ToDetail(group));
    }

    private async Task<WeighingGroupAggregate?> ResolveAsync(GroupNumber number, CancellationToken cancellationToken)
    {
        // Answering before LoadAsync would report live groups as missing, so the call fails loudly
        // instead.
        if (!_loaded)
        {
            throw new InvalidOperationException("LoadAsync has not run. The service would answer from an empty set.");
        }
        // Once LoadAsync has run, _live is the whole set of groups in motion:
        // it holds everything the station has today that is still weighing or
        // in hand, so a group the service has handled answers from here even
        // after it closed — and a press that raced a close can never act on a
        // snapshot that was superseded while it was loading.
        WeighingGroupAggregate? live = _live.Values.FirstOrDefault(group => group.Number == number);
        // A number not held in memory is loaded from the repository while the caller still holds
        // the gate. The loaded group is not added to the live set here; Track adds it only after a
        // command on it is accepted.
        return live ?? await _groups.LoadAsync(number, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Drop a group from the in-memory set once it can no longer change.</summary>
    private void Track(WeighingGroupAggregate group)
    {
        // Only Discarded and Archived groups leave the in-memory set. Printed and Completed groups
        // stay, so later reads and reprints resolve them from memory instead of the repository.
        if (group.State is GroupState.Discarded or GroupState.Archived)
        {
            _live.Remove(group.Id);
            return;
        }
        _live[group.Id] = group;
    }

    /// <summary>
    /// Take the measure the request asks for: fetch the load from the scale, or
    /// carry the typed number over. When the indicator does not answer or does
    /// not accept the load, the tare is refused and nothing is taken.
    /// </summary>
    private async Task<TareAttempt> ReadTareAsync(TareRequest request, TareSource source, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // An entered tare is taken without contacting the scale; its range is left to CaptureTare.
        if (request.Acquisition == TareAcquisition.Entered)
        {
            if (request.Value is not { } typed)
            {
                return new TareAttempt(null, new GroupRejection("value-out-of-range", "An entered tare needs a value."));
            }
            return new TareAttempt(new TareContext(typed, source, TareQuality.Entered, now, CapturedBy: "station", Note: Note(request.Note, "entered")), null);
        }
        WeightSample sample;
        try
        {
            sample = await _scale.CaptureAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsDeviceSilent(ex))
        {
            _log.LogError(ex, "The scale did not answer a request for a tare");
            return new TareAttempt(null, new GroupRejection(
                "scale-unreachable", "The scale did not answer, so no tare was taken: " + ex.Message));
        }
        if (!sample.Accepted)
        {
            _log.LogWarning("Tare refused: the indicator reported {Status}", sample.Status);
            return new TareAttempt(null, new GroupRejection("tare-not-taken", $"The indicator reported {sample.Status}, so no tare was taken."));
        }
        return new TareAttempt(new TareContext(sample.Gross, source, TareQuality.Captured, now, CapturedBy: "station",
            Note: Note(request.Note, $"weighed, {sample.Status}, {sample.Origin}")), null);
    }

    /// <summary>
    /// True for the failures a device that did not answer throws; anything
    /// else keeps propagating.
    /// </summary>
    private static bool IsDeviceSilent(Exception ex) =>
        ex is IOException or SocketException or TimeoutException or UnauthorizedAccessException or InvalidOperationException;

    /// <summary>
    /// For example, Note("pallet", "entered") gives "pallet (entered)"; with no note given, only
    /// the measured part remains.
    /// </summary>
    private static string? Note(string? given, string measured) => given is null ? measured : $"{given} ({measured})";

    /// <summary>
    /// Clear the indicator's own tare cell and report what the display settled
    /// to. A silent indicator must not block the new group, so failures are
    /// logged and swallowed, but a tare that survives CLEAR is said out loud:
    /// the next lift would come up net and unmarked.
    /// </summary>
    private async Task ClearIndicatorTareAsync(GroupNumber number, CancellationToken cancellationToken)
    {
        try
        {
            await _scale.ClearTareAsync(cancellationToken).ConfigureAwait(false);
            // The indicator is read back after CLEAR because the command alone does not show
            // whether the tare cell actually emptied.
            WeightSample settled = await _scale.ReadAsync(cancellationToken).ConfigureAwait(false);
            if (settled.IndicatorTare != 0m)
            {
                _log.LogWarning("Group {Number}: the indicator still reports a tare of {Tare} kg after CLEAR", number, settled.IndicatorTare);
            }
        }
        catch (Exception ex) when (IsDeviceSilent(ex))
        {
            _log.LogWarning(ex, "Group {Number}: the indicator did not answer CLEAR", number);
        }
    }

    private RenderedLabel Render(WeighingGroupAggregate group)
    {
        GroupResult result = GroupProjection.ToResult(group, _clock.IsUncertain);
        return _labels.Render(result, _clock.Zone, _options.DisplayName, _version);
    }

    /// <summary>
    /// Read the printer state after a print and tell the surfaces. A printer
    /// that does not answer simply reports nothing: the printer's health is
    /// advisory data, and a failure to ask must not fail the label that was
    /// just printed.
    /// </summary>
    private async Task<DeviceHealth?> AskPrinterAsync(CancellationToken cancellationToken)
    {
        try
        {
            DeviceHealth health = await _printer.CheckHealthAsync(cancellationToken).ConfigureAwait(false);
            // The notifier has its own try block, so a failure to notify the surfaces does not
            // lose a health reading the printer did return.
            try
            {
                await _notifier.DeviceHealthChangedAsync(health, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "The surfaces could not be told about the printer state");
            }
            if (health.State != DeviceState.Healthy)
            {
                _log.LogWarning("The printer reports {State} right after a label: {Detail}", health.State, health.Detail ?? "no detail");
            }
            return health;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "The printer did not answer a state query after the label");
            return null;
        }
    }

    /// <summary>
    /// Tell the surfaces that a remote pressed, known or not: the log shows the
    /// press, the control page the serial to learn, without staring at the
    /// sensor and guessing.
    /// </summary>
    private async Task AnnouncePressAsync(RemoteTrigger trigger, DateTimeOffset at, CancellationToken cancellationToken)
    {
        try
        {
            // A failed inventory lookup is swallowed along with notifier failures, so announcing a
            // press never stops the trigger from being handled.
            RegisteredRemote? registered = await _inventory.FindAsync(trigger.SerialNumber, cancellationToken).ConfigureAwait(false);
            await _notifier.RemotePressedAsync(
                new RemotePress(trigger.SerialNumber, trigger.Button, at, Known: registered is not null, Name: registered?.Name),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "The surfaces could not be told about a press on {Serial}", trigger.SerialNumber);
        }
    }

    private Task RefuseTriggerAsync(InputEvent input, string code, string detail, CancellationToken cancellationToken) =>
        RefuseTriggerAsync(input, new GroupRejection(code, detail), cancellationToken);

    /// <summary>
    /// Answer a trigger while the station waits for a closing card: the press
    /// closes the group its remote holds and prints the label, and a card that
    /// continues opens the next group on the same remote. False when the
    /// remote holds no group or the group refused to close; the press is then
    /// taken as a lift.
    /// </summary>
    private async Task<bool> CloseFromTriggerAsync(InputEvent input, string serial, ClosingIntent intent, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        GroupNumber? number;
        try
        {
            // The gate is held only to look up the number. It must be released before CloseAsync,
            // which takes it again.
            number = HeldBy(serial)?.Number;
        }
        finally
        {
            _gate.Release();
        }
        if (number is not { } held)
        {
            return false;
        }

        CommandOutcome closed = await CloseAsync(held, cancellationToken).ConfigureAwait(false);
        if (!closed.IsAccepted)
        {
            _log.LogInformation("Group {Number} refused to close from the card: {Code}. The press stays a lift", held, closed.Rejection!.Code);
            return false;
        }
        // The card is disarmed only after the close was accepted. A refused close leaves the
        // intent armed for the next press.
        _closing.Disarm();

        PrintOutcome printed = await PrintLabelAsync(held, cancellationToken).ConfigureAwait(false);
        // A failed print is signalled as a refusal, but the group is already closed, so a Continue
        // card still opens the next group.
        if (!printed.IsAccepted)
        {
            await RefuseTriggerAsync(input, printed.Rejection!, cancellationToken).ConfigureAwait(false);
        }

        if (intent == ClosingIntent.Continue)
        {
            await ContinueFromTriggerAsync(input, held, serial, cancellationToken).ConfigureAwait(false);
        }
        return true;
    }

    /// <summary>
    /// Open the next group on the same remote, its tare carried over from the
    /// group just closed, so the first press of the new group is a lift.
    /// </summary>
    private async Task ContinueFromTriggerAsync(InputEvent input, GroupNumber closed, string serial, CancellationToken cancellationToken)
    {
        // ContinueFromTriggerAsync takes the gate again after PrintLabelAsync released it. The
        // previous group is resolved afresh rather than reused from before the print.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            WeighingGroupAggregate? previous = await ResolveAsync(closed, cancellationToken).ConfigureAwait(false);
            TareContext? tare = previous?.Tare;
            if (previous is null || tare is null)
            {
                await RefuseTriggerAsync(input, "tare-not-taken", $"Group {closed} carries no tare, so no group follows it. Scan the opening card.", cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
            GroupRejection? refusal = await CheckRemoteAsync(serial, cancellationToken).ConfigureAwait(false);
            if (refusal is not null)
            {
                await RefuseTriggerAsync(input, refusal, cancellationToken).ConfigureAwait(false);
                return;
            }
            // The carried tare keeps the original value, quality, capture time and capturer; only
            // its source becomes Copied and the note names the group it came from.
            var carried = new TareContext(tare.Value, TareSource.Copied, tare.Quality, tare.CapturedAt,
                tare.CapturedBy, $"carried over from group {previous.Number}");
            // The serial is upper-cased here, as in OpenGroupAsync, so a stored binding has one
            // spelling; lookups compare ignoring case anyway.
            CommandOutcome opened = await OpenAcceptedAsync(new OpenGroupRequest(serial), serial.ToUpperInvariant(), _clock.Now, carried, cancellationToken).ConfigureAwait(false);
            if (opened.IsAccepted)
            {
                _log.LogInformation("Group {Number} follows {Closed} on remote {Serial}, tare {Tare} kg carried over", opened.Group!.Number, closed, serial, carried.Value);
            }
            else
            {
                await RefuseTriggerAsync(input, opened.Rejection!, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task RefuseTriggerAsync(InputEvent input, GroupRejection rejection, CancellationToken cancellationToken, ScaleStatus? status = null)
    {
        _log.LogWarning("Trigger {Payload} refused: {Code} — {Detail}", input.Payload, rejection.Code, rejection.Detail);
        // The refusal is signalled before the surfaces are told. Unlike NotifyAsync, this notifier
        // call has no catch.
        await _signal.SignalAsync(RefusalSignal(status), cancellationToken).ConfigureAwait(false);
        await _notifier.TriggerRefusedAsync(
            new TriggerRefused(input.Payload, rejection.Code, rejection.Detail, input.At,
                rejection.Group, rejection.State, rejection.Tare, rejection.Gross),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The signal for a refused press: an overloaded scale has its own.</summary>
    private static SignalKind RefusalSignal(ScaleStatus? status) =>
        status == ScaleStatus.Overload ? SignalKind.Overload : SignalKind.Rejected;

    /// <summary>The webhook notification for one accepted weighing of a group.</summary>
    private WeighingNotification ToNotification(WeighingGroupAggregate group, WeighingAccepted accepted) =>
        new(group.StationId, group.Number.ToString(), group.Id, accepted.WeighingId, accepted.Sequence,
            accepted.Gross, group.Tare?.Value, group.Tare is null ? null : accepted.Gross - group.Tare.Value,
            group.AcceptedCount, accepted.Actor, accepted.MeasuredAt);

    private async Task NotifyAsync(WeighingGroupAggregate group, CancellationToken cancellationToken)
    {
        try
        {
            // Notification failures are logged and swallowed, because the change has already been
            // persisted and must not be reported as failed.
            await _notifier.GroupChangedAsync(GroupProjection.ToDetail(group), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "The surfaces could not be notified about group {Number}", group.Number);
        }
    }
}
