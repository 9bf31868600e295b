/*
 * Checks the projections of a weighing group built with helpers from WeighingGroupAggregateTests.
 * The detail view counts accepted and discarded weighings and sums only the accepted net weights.
 * The label rendered from a closed group's result is checked for its ZPL text and for the size of
 * its PNG preview.
 */
using Lorvatec.WeighStation.App.Labels;
using Lorvatec.WeighStation.App.Projections;
using Lorvatec.WeighStation.Core.Model;
using Lorvatec.WeighStation.Tests.Core;

namespace Lorvatec.WeighStation.Tests.App;

public sealed class GroupProjectionTests
{
    private static readonly DateTimeOffset At = new(2026, 12, 14, 8, 0, 0, TimeSpan.Zero);

    [Fact]
    public void A_withdrawn_lift_counts_as_discarded_and_not_towards_the_total()
    {
        // The tare of 32.5 is taken off each gross weighing.
        var group = WeighingGroupAggregateTests.Tared(32.5m);
        WeighingGroupAggregateTests.Apply(group, group.RecordWeighing(WeighingGroupAggregateTests.Sample(412.5m), "A1B2C3", null, At));
        WeighingGroupAggregateTests.Apply(group, group.RecordWeighing(WeighingGroupAggregateTests.Sample(500m), "A1B2C3", null, At));
        // The second weighing, 500 gross, is discarded by its position 2, so only 412.5 − 32.5 =
        // 380.0 remains in the total.
        WeighingGroupAggregateTests.Apply(group, group.DiscardWeighing(2, "double press", At, "test"));

        var detail = GroupProjection.ToDetail(group);

        Assert.Equal(1, detail.DiscardedCount);
        Assert.Equal(1, detail.AcceptedCount);
        Assert.Equal(380.0m, detail.TotalWeight);
        Assert.Equal(WeighingState.Discarded, detail.Weighings[1].State);
    }

    [Fact]
    public void The_label_of_a_closed_group_carries_its_number_and_net_total_and_a_picture_of_its_size()
    {
        using var station = new TempStation();
        var group = WeighingGroupAggregateTests.Tared(32.5m);
        WeighingGroupAggregateTests.Apply(group, group.RecordWeighing(WeighingGroupAggregateTests.Sample(412.5m), "A1B2C3", null, At));
        WeighingGroupAggregateTests.Apply(group, group.Close(At, "test"));
        // The label prints times in this zone, so the 08:00 UTC weighing appears as 09:00.
        var zone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");

        var label = new LabelRenderer(station.Paths, station.Options)
            .Render(GroupProjection.ToResult(group, timeUncertain: false), zone, "Waage 1", "1.2.3");

        Assert.Contains("^FDA1-26511-007^FS", label.Zpl);
        Assert.Contains("380.0 kg", label.Zpl);
        Assert.Contains("2026-12-14 09:00", label.Zpl);
        // No template placeholder is left unfilled.
        Assert.DoesNotContain("{", label.Zpl);
        // The preview is a PNG, recognised by its signature bytes.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], label.Png[..4]);
        // Width and height are read from the IHDR chunk at byte offsets 16 and 20, as big-endian
        // integers.
        Assert.Equal((812, 1218), (ReadInt(label.Png, 16), ReadInt(label.Png, 20)));
    }

    private static int ReadInt(byte[] png, int offset) =>
        System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(offset));
}
