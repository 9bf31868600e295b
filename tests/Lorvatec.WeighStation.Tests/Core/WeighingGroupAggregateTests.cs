/*
 * Exercises the weighing-group aggregate directly. Each command returns a decision that is either
 * a rejection with a code or a list of events, and the tests feed accepted events back through
 * Apply to move the group on. The helpers build a group that is opened, rebuilt from its own
 * opening events and optionally tared, so each test starts from a known state. The last test
 * checks that Rehydrate rebuilds the same state from a stored event list and throws when the list
 * skips a step.
 */
using Lorvatec.WeighStation.Core.Domain;
using Lorvatec.WeighStation.Core.Events;
using Lorvatec.WeighStation.Core.Identity;
using Lorvatec.WeighStation.Core.Model;

namespace Lorvatec.WeighStation.Tests.Core;

public sealed class WeighingGroupAggregateTests
{
    private static readonly DateTimeOffset At = new(2026, 12, 14, 8, 0, 0, TimeSpan.FromHours(1));
    private static readonly GroupNumber Number = GroupNumber.Create("A1", new DateOnly(2026, 12, 14), 7);

    /// <summary>
    /// Replaying the Open events through Rehydrate gives the group the state it would have when
    /// loaded from storage. It is bound to A1B2C3 unless another remote, or null, is passed.
    /// </summary>
    internal static WeighingGroupAggregate Open(string? remote = "A1B2C3")
    {
        var opened = WeighingGroupAggregate.Open(Guid.NewGuid(), Number, "A1", remote, null,
            new Dictionary<string, string>(), At, "test");
        return WeighingGroupAggregate.Rehydrate(opened.Events);
    }

    internal static GroupDecision Apply(WeighingGroupAggregate group, GroupDecision decision)
    {
        // Fails with the rejection's detail as the message, so a refused helper step shows why.
        Assert.True(decision.IsAccepted, decision.Rejection?.Detail);
        foreach (var groupEvent in decision.Events)
        {
            group.Apply(groupEvent);
        }

        return decision;
    }

    /// <summary>
    /// Only the gross and the scale status vary between tests, and every other field is fixed.
    /// </summary>
    internal static WeightSample Sample(decimal gross, ScaleStatus status = ScaleStatus.Stable) =>
        new(gross, 0m, "kg", status, WeightOrigin.Gross, null, At, null);

    internal static WeighingGroupAggregate Tared(decimal tare = 32.5m)
    {
        var group = Open();
        Apply(group, group.CaptureTare(new TareContext(tare, TareSource.Measured, TareQuality.Captured, At, "test", "pallet"), At, "test"));
        return group;
    }

    [Fact]
    public void Open_refuses_a_number_of_another_station()
    {
        var decision = WeighingGroupAggregate.Open(Guid.NewGuid(), Number, "B2", null, null,
            new Dictionary<string, string>(), At, "test");

        Assert.Equal("value-out-of-range", decision.Rejection?.Code);
        Assert.Empty(decision.Events);
    }

    [Fact]
    public void Tare_then_a_settled_lift_is_accepted_net_of_the_tare()
    {
        var group = Tared();
        Assert.Equal(GroupState.Weighing, group.State);

        // The remote is given in lowercase and still matches the bound A1B2C3, and the 2 becomes
        // the container count.
        var decision = Apply(group, group.RecordWeighing(Sample(412.5m), "a1b2c3", 2, At));

        var accepted = Assert.IsType<WeighingAccepted>(Assert.Single(decision.Events));
        Assert.Equal(1, accepted.Sequence);
        Assert.Equal(1, group.AcceptedCount);
        // GrossTotal holds the lifted 412.5 unchanged, and the 32.5 tare is not taken off it.
        Assert.Equal(412.5m, group.GrossTotal);
        Assert.Equal(2, group.ContainerCount);
    }

    [Fact]
    public void An_unsettled_sample_is_recorded_as_rejected_and_uses_a_position()
    {
        var group = Tared();

        var decision = Apply(group, group.RecordWeighing(Sample(300m, ScaleStatus.Unstable), "A1B2C3", null, At));

        var rejected = Assert.IsType<WeighingRejected>(Assert.Single(decision.Events));
        Assert.Equal(300m, rejected.Gross);
        Assert.Equal(0, group.AcceptedCount);
        // A rejected lift still uses sequence 1, so the next one is numbered 2.
        Assert.Equal(2, group.NextSequence);
    }

    [Fact]
    public void A_lift_at_the_tare_is_refused_as_nothing_on_the_scale()
    {
        var group = Tared();

        // A gross equal to the tare leaves a net of zero, and the rejection carries both values.
        var rejection = group.RecordWeighing(Sample(32.5m), "A1B2C3", null, At).Rejection;

        Assert.Equal("nothing-on-the-scale", rejection?.Code);
        Assert.Equal(32.5m, rejection?.Tare);
        Assert.Equal(32.5m, rejection?.Gross);
    }

    [Fact]
    public void A_lift_from_another_remote_or_before_the_tare_is_refused()
    {
        var untared = Open();
        Assert.Equal("illegal-transition", untared.RecordWeighing(Sample(400m), "A1B2C3", null, At).Rejection?.Code);

        var group = Tared();
        Assert.Equal("remote-not-bound", group.RecordWeighing(Sample(400m), "FFFFFF", null, At).Rejection?.Code);
    }

    [Fact]
    public void A_waiting_group_binds_one_remote_once_and_takes_no_tare_before()
    {
        // Opened with no remote, the group waits for one and refuses a tare until it is bound.
        var group = Open(remote: null);
        var tare = new TareContext(10m, TareSource.Entered, TareQuality.Entered, At, "test", "x");
        Assert.Equal("group-waiting-for-remote", group.CaptureTare(tare, At, "test").Rejection?.Code);

        Apply(group, group.BindRemote("a1b2c3", At, "A1B2C3"));

        Assert.Equal("A1B2C3", group.BoundRemoteId);
        // The serial was stored in uppercase although it was given in lowercase, and binding
        // again, even the same remote, is refused.
        Assert.Equal("remote-already-bound", group.BindRemote("A1B2C3", At, "A1B2C3").Rejection?.Code);
    }

    [Fact]
    public void Close_without_an_accepted_lift_is_refused()
    {
        var group = Tared();

        Assert.Equal("no-accepted-weighing", group.Close(At, "test").Rejection?.Code);
    }

    [Fact]
    public void The_first_print_is_the_print_and_every_later_one_a_reprint()
    {
        var group = Tared();
        Apply(group, group.RecordWeighing(Sample(412.5m), "A1B2C3", null, At));
        // Printing needs a closed group.
        Assert.Equal("illegal-transition", group.PrintLabel(At, "test").Rejection?.Code);
        Apply(group, group.Close(At, "test"));

        var first = Apply(group, group.PrintLabel(At, "test"));
        var again = Apply(group, group.PrintLabel(At.AddMinutes(5), "test"));

        Assert.False(Assert.IsType<LabelPrinted>(Assert.Single(first.Events)).Reprint);
        Assert.True(Assert.IsType<LabelPrinted>(Assert.Single(again.Events)).Reprint);
        Assert.Equal(GroupState.Printed, group.State);
        // PrintedAt keeps the time of the first print, and the reprint five minutes later does not
        // move it.
        Assert.Equal(At, group.PrintedAt);
    }

    [Fact]
    public void Discarding_a_group_needs_a_reason()
    {
        var group = Tared();

        // A reason made only of whitespace counts as missing.
        Assert.Equal("reason-required", group.Discard(" ", At, "test").Rejection?.Code);
        Apply(group, group.Discard("wrong vehicle", At, "test"));
        Assert.Equal(GroupState.Discarded, group.State);
    }

    [Fact]
    public void Replay_rebuilds_accepted_lifts_and_refuses_an_illegal_log()
    {
        var group = Tared();
        var lift = Apply(group, group.RecordWeighing(Sample(412.5m), "A1B2C3", null, At)).Events.Single();
        var opened = WeighingGroupAggregate.Open(group.Id, Number, "A1", "A1B2C3", null,
            new Dictionary<string, string>(), At, "test").Events.Single();
        // The tare event is rebuilt by hand from the group's tare, because Tared applied its
        // events without keeping them.
        var tare = new TareCaptured(group.Id, group.Tare!, At, "test");

        var replayed = WeighingGroupAggregate.Rehydrate([opened, tare, lift]);
        Assert.Equal(WeighingState.Accepted, Assert.Single(replayed.Weighings).State);
        Assert.Equal(1, replayed.AcceptedCount);

        // Without the tare event the lift is an illegal step, so Rehydrate throws instead of
        // building a wrong state.
        Assert.Throws<InvalidOperationException>(() => WeighingGroupAggregate.Rehydrate([opened, lift]));
    }
}
