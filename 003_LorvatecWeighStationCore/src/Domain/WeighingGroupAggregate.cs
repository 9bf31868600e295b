using Lorvatec.WeighStation.Core.Events;
using Lorvatec.WeighStation.Core.Identity;
using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.Core.Domain;

/// <summary>
/// The group, and everything that makes a group something the station may act on.
///
/// A decision here is the *fact* that something happened, not an instruction to
/// do it. <see cref="RecordWeighing"/> produces a <see cref="WeighingAccepted"/>;
/// what the controller does about the queue whose head the lift was recorded
/// against is not this object's business.
///
/// <b>Applying</b> an event is separate from <b>accepting</b> one, and must stay
/// that way. A reducer that decided things while replaying would apply
/// differently tomorrow than it did today, and the history could no longer be
/// trusted. <see cref="Apply"/> only checks that the log is lawful, and throws when
/// it is not, because a snapshot of a corrupt log tells an operator a lie.
/// </summary>
public sealed partial class WeighingGroupAggregate
{
    private readonly List<Weighing> _weighings = new();
    private readonly List<WeighingRejected> _rejections = new();

    /// <summary>
    /// Explicit, or derived: while no <see cref="ContainerCountSet"/> has set a
    /// count, the count is summed from the recorded lifts, and a sum of 0 reads
    /// back as no count.
    /// </summary>
    private int? _containerCount;

    private WeighingGroupAggregate(GroupOpened opened)
    {
        Id = opened.GroupId;
        Number = opened.Number;
        StationId = opened.StationId;
        BoundRemoteId = opened.BoundRemoteId;
        Reference = opened.Reference;
        Fields = opened.Fields;
        OpenedAt = opened.At;
        State = GroupState.Prepared;
    }

    public Guid Id { get; }
    public GroupNumber Number { get; }
    public string StationId { get; }
    public GroupState State { get; private set; }

    /// <summary>The remote this group was bound to: the one pressed offering it.</summary>
    public string? BoundRemoteId { get; private set; }

    /// <summary>
    /// An explicit ContainerCountSet wins over the sum; only while none has set a count does the
    /// derived value show through.
    /// </summary>
    public int? ContainerCount => _containerCount ?? LegacyContainerCount();

    private int? LegacyContainerCount()
    {
        // The summed lifts include only those CountsTowardsLegacyContainerCount picks out, and
        // that filter must leave out lifts with no count, or the forced .Value throws. Lifts of 2
        // and 3 containers give 5.
        int count = _weighings
            .Where(CountsTowardsLegacyContainerCount)
            .Sum(w => w.ContainerCount!.Value);
        // A sum of 0 reads as no count, so a group whose lifts carried no container counts reports
        // null rather than 0.
        return count != 0 ? count : null;
    }

    public TareContext? Tare { get; private set; }
    public string? Reference { get; }
    public IReadOnlyDictionary<string, string> Fields { get; }
    public DateTimeOffset OpenedAt { get; }
    public DateTimeOffset? ClosedAt { get; private set; }

    /// <summary>
    /// Set by the first <see cref="LabelPrinted"/>; a re-print does not move it.
    /// </summary>
    public DateTimeOffset? PrintedAt { get; private set; }

    public IReadOnlyList<Weighing> Weighings => _weighings;
    public IReadOnlyList<WeighingRejected> Rejections => _rejections;

    public int AcceptedCount => _weighings.Count(w => w.State == WeighingState.Accepted);
    public decimal GrossTotal => _weighings
        .Where(w => w.State == WeighingState.Accepted)
        .Sum(w => w.Gross);

    /// <summary>
    /// Positions run across accepted and rejected lifts together, starting at 1. With 2 lifts and 1
    /// rejection the next is 4. Discarded lifts stay in _weighings, so a withdrawal never frees a
    /// number.
    /// </summary>
    public int NextSequence => _weighings.Count + _rejections.Count + 1;

    /// <summary>
    /// Opens a group on its station, optionally already bound to a remote. A group
    /// number that carries another station's code is refused.
    /// </summary>
    public static GroupDecision Open(Guid groupId, GroupNumber number,
        string stationId, string? boundRemoteId, string? reference,
        IReadOnlyDictionary<string, string> fields, DateTimeOffset at, string actor)
    {
        // A group number must carry its own station's code, compared without regard to case; the
        // station code is taken from the number itself.
        if (!string.Equals(number.StationCode, stationId, StringComparison.OrdinalIgnoreCase))
        {
            return GroupDecision.Reject("value-out-of-range",
                $"Group number carries station code {number.StationCode}, the station is {stationId}.");
        }

        return GroupDecision.Accept(new GroupOpened(groupId, number,
            stationId, boundRemoteId, reference, fields ?? new Dictionary<string, string>(), at, actor));
    }

    /// <summary>
    /// Throws on a log that does not start with <see cref="GroupOpened"/> or that
    /// holds an event the state machine has no transition for: a group this machine
    /// rebuilt would be a lie, and people are weighed by what it says.
    /// </summary>
    public static WeighingGroupAggregate Rehydrate(IEnumerable<GroupEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);

        // The log is walked once with its own enumerator, so a lazily produced sequence is read
        // only once and the first event can be checked apart from the rest.
        using var enumerator = events.GetEnumerator();
        if (!enumerator.MoveNext())
        {
            throw new ArgumentException("A group has at least one event.", nameof(events));
        }

        if (enumerator.Current is not GroupOpened opened)
        {
            throw new ArgumentException(
                $"The first event of a group is {nameof(GroupOpened)}, not {enumerator.Current.GetType().Name}.",
                nameof(events));
        }

        // GroupOpened seeds identity and the Prepared state; every later event goes through Apply
        // and its transition checks.
        var aggregate = new WeighingGroupAggregate(opened);
        while (enumerator.MoveNext())
        {
            aggregate.Apply(enumerator.Current);
        }

        return aggregate;
    }

    /// <summary>
    /// A correction is a <see cref="CorrectTare"/> with its own reason and actor — it
    /// does not erase this.
    /// </summary>
    public GroupDecision CaptureTare(TareContext tare, DateTimeOffset at, string actor)
    {
        ArgumentNullException.ThrowIfNull(tare);

        if (!GroupTransitions.IsAllowed(State, GroupCommand.CaptureTare))
        {
            return GroupDecision.RejectTransition(State, GroupCommand.CaptureTare);
        }

        if (BoundRemoteId is null)
        {
            // A tare with no remote behind it would put the group beyond binding:
            // the first remote to offer would inherit a tare it never measured.
            return GroupDecision.Reject(new GroupRejection(
                "group-waiting-for-remote",
                $"Group {Number} is still waiting for its remote, and a tare would put it beyond binding. Press the button first.",
                null, Number.ToString(), null, null, null));
        }

        if (tare.Value < 0)
        {
            return GroupDecision.Reject("value-out-of-range", $"A tare of {tare.Value} kg is below an empty platform.");
        }

        return GroupDecision.Accept(new TareCaptured(Id, tare, at, actor));
    }

    public GroupDecision CorrectTare(TareContext tare, string reason,
        DateTimeOffset at, string actor)
    {
        ArgumentNullException.ThrowIfNull(tare);

        if (!GroupTransitions.IsAllowed(State, GroupCommand.CorrectTare))
        {
            return GroupDecision.RejectTransition(State, GroupCommand.CorrectTare);
        }

        if (string.IsNullOrWhiteSpace(reason))
        {
            return GroupDecision.Reject("reason-required", "A tare correction without a reason cannot be defended later.");
        }

        if (tare.Value < 0)
        {
            return GroupDecision.Reject("value-out-of-range", $"A tare of {tare.Value} kg is below an empty platform.");
        }

        return GroupDecision.Accept(new TareCorrected(Id, tare, reason, at, actor));
    }

    /// <summary>
    /// The aggregate decides, the controller records the fact, and every reason
    /// this can refuse is something a caller must be able to show its operator,
    /// by its machine-readable code.
    /// </summary>
    public GroupDecision RecordWeighing(
        WeightSample sample, string remoteId, int? containerCount, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(sample);

        if (!GroupTransitions.IsAllowed(State, GroupCommand.RecordWeighing))
        {
            return GroupDecision.RejectTransition(State, GroupCommand.RecordWeighing);
        }

        if (Tare is null)
        {
            return GroupDecision.Reject("tare-missing",
                $"Group {Number} has no tare, so a lift cannot be turned into a weight.");
        }

        // A weighing from a remote a group was not bound to can never count. A
        // group bound to nobody accepts lifts only from the station itself.
        string actor = BoundRemoteId ?? "station";
        if (!string.Equals(remoteId, actor, StringComparison.OrdinalIgnoreCase))
        {
            return GroupDecision.Reject("remote-not-bound",
                $"Remote {remoteId} is not bound to this group, {actor} is.");
        }

        if (!string.Equals(sample.Unit, "kg", StringComparison.OrdinalIgnoreCase))
        {
            // The station does not convert units; anything but kg is refused.
            return GroupDecision.Reject("unit-not-supported",
                $"The indicator reported {sample.Unit}, and the station does not convert.");
        }

        // A null count passes, since the pattern matches only a value outside 1 to 99. Such a lift
        // then adds nothing to the derived container count.
        if (containerCount is < 1 or > 99)
        {
            return GroupDecision.Reject("value-out-of-range",
                $"Container count must be between 1 and 99, not {containerCount}.");
        }

        // An unstable or overloaded sample is accepted as a WeighingRejected fact, so it uses up a
        // sequence number and the State transition of RecordWeighing, just like a good lift.
        if (!sample.Accepted)
        {
            // Unstable or overloaded: a *fact* worth logging (WeighingRejected is
            // retained precisely for this), not a rejection to surface to a caller.
            return GroupDecision.Accept(new WeighingRejected(
                Id, Guid.CreateVersion7(), NextSequence, sample.Status,
                Gross: sample.Status == ScaleStatus.Unstable ? sample.Gross : null,
                at, remoteId));
        }

        // Net is gross minus the group's tare in kg. Gross 512.4 against a tare of 12.4 gives
        // 500.0; gross 12.4 gives 0 and is refused below.
        decimal qty = sample.Gross - Tare.Value;
        if (qty <= 0)
        {
            // Settled at or below the tare: nothing is on the scale.
            return GroupDecision.Reject(new GroupRejection(
                "nothing-on-the-scale",
                $"Gross {sample.Gross} kg against a tare of {Tare.Value} kg leaves {qty} kg, so the scale carried nothing.",
                Tare: Tare.Value, Gross: sample.Gross));
        }

        return GroupDecision.Accept(new WeighingAccepted(
            Id, Guid.CreateVersion7(), NextSequence,
            sample.Gross, sample.IndicatorTare, sample.Origin,
            sample.AlibiReference, containerCount, sample.At, at, remoteId));
    }

    public GroupDecision DiscardWeighing(int sequence, string reason,
        DateTimeOffset at, string actor)
    {
        if (!GroupTransitions.IsAllowed(State, GroupCommand.DiscardWeighing))
        {
            return GroupDecision.RejectTransition(State, GroupCommand.DiscardWeighing);
        }

        if (string.IsNullOrWhiteSpace(reason))
        {
            return GroupDecision.Reject("reason-required", "Withdrawing a lift without a reason is the record nobody can explain in a dispute.");
        }

        // Rejected samples are not in _weighings, so a sequence that names one comes back as
        // weighing-not-found.
        Weighing? target = _weighings.FirstOrDefault(w => w.Sequence == sequence);
        if (target is null)
        {
            return GroupDecision.Reject("weighing-not-found", $"This group has no lift at position {sequence}.");
        }

        // A lift already counted out says so back, and survives a double-tap.
        if (target.State != WeighingState.Accepted)
        {
            return GroupDecision.Reject("weighing-not-accepted",
                $"The lift at position {sequence} is {target.State} and counts towards nothing.");
        }

        return GroupDecision.Accept(new WeighingDiscarded(Id, target.Id, sequence, reason, at, actor));
    }

    public GroupDecision Pause(string reason, DateTimeOffset at, string actor)
    {
        if (!GroupTransitions.IsAllowed(State, GroupCommand.Pause))
        {
            return GroupDecision.RejectTransition(State, GroupCommand.Pause);
        }

        return GroupDecision.Accept(new GroupPaused(Id, reason, at, actor));
    }

    public GroupDecision Resume(DateTimeOffset at, string actor)
    {
        if (!GroupTransitions.IsAllowed(State, GroupCommand.Resume))
        {
            return GroupDecision.RejectTransition(State, GroupCommand.Resume);
        }

        return GroupDecision.Accept(new GroupResumed(Id, at, actor));
    }

    public GroupDecision MarkOrphaned(DateTimeOffset at, string actor)
    {
        if (!GroupTransitions.IsAllowed(State, GroupCommand.MarkOrphaned))
        {
            return GroupDecision.RejectTransition(State, GroupCommand.MarkOrphaned);
        }

        // The event carries how long the group had been open when it was marked, measured from
        // OpenedAt.
        return GroupDecision.Accept(new GroupMarkedOrphaned(Id, at - OpenedAt, at, actor));
    }

    public GroupDecision StartReview(DateTimeOffset at, string actor)
    {
        if (!GroupTransitions.IsAllowed(State, GroupCommand.StartReview))
        {
            return GroupDecision.RejectTransition(State, GroupCommand.StartReview);
        }

        return GroupDecision.Accept(new GroupReviewStarted(Id, at, actor));
    }

    public GroupDecision Close(DateTimeOffset at, string actor)
    {
        if (!GroupTransitions.IsAllowed(State, GroupCommand.Close))
        {
            return GroupDecision.RejectTransition(State, GroupCommand.Close);
        }

        if (AcceptedCount == 0)
        {
            return GroupDecision.Reject("no-accepted-weighing", "A group without an accepted lift has no result to print. Discard it with a reason instead.");
        }

        return GroupDecision.Accept(new GroupClosed(Id, at, actor));
    }

    public GroupDecision BindRemote(string remoteId, DateTimeOffset at, string actor)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(remoteId);

        if (!GroupTransitions.IsAllowed(State, GroupCommand.BindRemote))
        {
            return GroupDecision.RejectTransition(State, GroupCommand.BindRemote);
        }

        // A group binds once; a second remote is refused even when it names the same one.
        if (BoundRemoteId is not null)
        {
            return GroupDecision.Reject("remote-already-bound",
                $"Group {Number} already runs on remote {BoundRemoteId}.");
        }

        // The id is upper-cased here and only here, so a bound remote is always stored in upper
        // case.
        return GroupDecision.Accept(new RemoteBound(Id, remoteId.ToUpperInvariant(), at, actor));
    }

    /// <summary>
    /// Separate from the binding: a delivery's container count may not be known
    /// until lifts arrive, and may be set again later by whoever finds it wrong.
    /// See <see cref="ContainerCountSet"/>.
    /// </summary>
    public GroupDecision SetContainerCount(int? count, DateTimeOffset at, string actor)
    {
        if (!GroupTransitions.IsAllowed(State, GroupCommand.SetContainerCount))
        {
            return GroupDecision.RejectTransition(State, GroupCommand.SetContainerCount);
        }

        // Null passes this check, so a count can be set back to null, and ContainerCount then
        // falls back to the lifts' sum.
        if (count is < 1 or > 9999)
        {
            return GroupDecision.Reject("value-out-of-range",
                $"A delivery holds between 1 and 9999 containers, not {count}.");
        }

        return GroupDecision.Accept(new ContainerCountSet(Id, count, at, actor));
    }

    public GroupDecision Export(string sink, DateTimeOffset at, string actor)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sink);

        if (!GroupTransitions.IsAllowed(State, GroupCommand.Export))
        {
            return GroupDecision.RejectTransition(State, GroupCommand.Export);
        }

        return GroupDecision.Accept(new GroupExported(Id, sink, at, actor));
    }

    public GroupDecision Complete(DateTimeOffset at, string actor)
    {
        if (!GroupTransitions.IsAllowed(State, GroupCommand.Complete))
        {
            return GroupDecision.RejectTransition(State, GroupCommand.Complete);
        }

        return GroupDecision.Accept(new GroupCompleted(Id, at, actor));
    }

    public GroupDecision Discard(string reason, DateTimeOffset at, string actor)
    {
        if (!GroupTransitions.IsAllowed(State, GroupCommand.Discard))
        {
            return GroupDecision.RejectTransition(State, GroupCommand.Discard);
        }

        if (string.IsNullOrWhiteSpace(reason))
        {
            return GroupDecision.Reject("reason-required",
                "A discarded group needs a reason, and this is the moment somebody will ask for it.");
        }

        return GroupDecision.Accept(new GroupDiscarded(Id, reason, at, actor));
    }

    /// <summary>
    /// Advances the state from the log, and fails hard on a log that does not fit.
    /// This method makes no decisions worth keeping; it refuses an illegal history
    /// rather than replaying one.
    /// </summary>
    public void Apply(GroupEvent groupEvent)
    {
        ArgumentNullException.ThrowIfNull(groupEvent);

        // An event for another group is refused before anything else, so a mixed log fails on its
        // first foreign event.
        if (groupEvent.GroupId != Id)
        {
            throw new InvalidOperationException(
                $"Event of group {groupEvent.GroupId} applied to group {Id}.");
        }

        // GroupOpened is only consumed by the constructor in Rehydrate; meeting it here means the
        // log holds two openings.
        if (groupEvent is GroupOpened)
        {
            throw new InvalidOperationException("A group is opened once. A second GroupOpened means this is not the log of one group.");
        }

        // The event is mapped to the command that would have produced it, so replay walks the same
        // transition table that accepting did; a log the table cannot walk is refused here, before
        // any field below is touched.
        GroupCommand command = CommandOf(groupEvent);

        GroupState? next = GroupTransitions.Target(State, command);
        if (next is null)
        {
            throw new InvalidOperationException(
                $"The log holds {groupEvent.GetType().Name} while the group is {State}, and the state machine has no such transition.");
        }

        // State moves before the field updates, so a throw from the switch below (an unknown
        // event, or a withdrawn lift never accepted) can leave State advanced on this instance; a
        // failed Rehydrate returns no object.
        State = next.Value;

        switch (groupEvent)
        {
            case RemoteBound bound:
                BoundRemoteId = bound.RemoteId;
                break;
            case ContainerCountSet count:
                _containerCount = count.Count;
                break;
            case TareCaptured captured:
                Tare = captured.Tare;
                break;
            case TareCorrected corrected:
                Tare = corrected.Tare;
                break;
            // Every lift rebuilt from an accepted event is stored as Stable and Accepted, because
            // RecordWeighing only accepts a sample that passed sample.Accepted; unstable or
            // overloaded samples arrive as WeighingRejected instead.
            case WeighingAccepted accepted:
                _weighings.Add(new Weighing(
                    accepted.WeighingId, Id, accepted.Sequence,
                    accepted.Gross, accepted.IndicatorTare, accepted.Origin,
                    ScaleStatus.Stable,
                    accepted.AlibiReference, accepted.MeasuredAt, accepted.Actor,
                    accepted.ContainerCount, WeighingState.Accepted, null));
                break;
            case WeighingRejected rejected:
                _rejections.Add(rejected);
                break;
            case WeighingDiscarded discarded:
                // The lift is found by its WeighingId, not by sequence. Sequences are shared with
                // rejections, so position 3 might belong to a rejected sample and never appear in
                // _weighings.
                int index = _weighings.FindIndex(w => w.Id == discarded.WeighingId);
                if (index < 0)
                {
                    throw new InvalidOperationException(
                        $"The log withdraws lift {discarded.Sequence}, which this group never accepted.");
                }

                // The lift is replaced, not removed: it keeps its sequence and stays in Weighings,
                // but drops out of AcceptedCount and GrossTotal. Removing it would shrink
                // NextSequence and reuse a position.
                _weighings[index] = _weighings[index] with { State = WeighingState.Discarded };
                break;
            case GroupClosed closed:
                ClosedAt = closed.At;
                break;
            case LabelPrinted printed:
                // The first print is the one that counts.
                PrintedAt ??= printed.At;
                break;
            case GroupPaused or GroupResumed or GroupMarkedOrphaned
                or GroupReviewStarted or GroupExported or GroupCompleted
                or GroupDiscarded:
                // Nothing here but the State move above.
                break;
            default:
                // A reader that ignores what it does not know computes a total out
                // of half a history.
                throw new InvalidOperationException(
                    $"Unknown event {groupEvent.GetType().Name}. A reader that ignores what it does not know computes a total out of half a history.");
        }
    }

    public WeighingGroup Snapshot()
    {
        return new WeighingGroup(
            Id, Number, StationId, State, BoundRemoteId, ContainerCount, Tare,
            Reference, Fields, OpenedAt, ClosedAt, PrintedAt);
    }

    private static GroupCommand CommandOf(GroupEvent groupEvent) => groupEvent switch
    {
        RemoteBound => GroupCommand.BindRemote,
        ContainerCountSet => GroupCommand.SetContainerCount,
        TareCaptured => GroupCommand.CaptureTare,
        TareCorrected => GroupCommand.CorrectTare,
        WeighingAccepted or WeighingRejected => GroupCommand.RecordWeighing,
        WeighingDiscarded => GroupCommand.DiscardWeighing,
        GroupPaused => GroupCommand.Pause,
        GroupResumed => GroupCommand.Resume,
        GroupMarkedOrphaned => GroupCommand.MarkOrphaned,
        GroupReviewStarted => GroupCommand.StartReview,
        GroupClosed => GroupCommand.Close,
        LabelPrinted => GroupCommand.PrintLabel,
        GroupExported => GroupCommand.Export,
        GroupCompleted => GroupCommand.Complete,
        GroupDiscarded => GroupCommand.Discard,
        _ => throw new InvalidOperationException(
            $"Unknown event {groupEvent.GetType().Name} has no command."),
    };
}
