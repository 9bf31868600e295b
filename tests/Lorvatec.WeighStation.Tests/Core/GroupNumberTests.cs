/*
 * Checks that a group number renders as station code, week-based year, ISO week, weekday and
 * counter. It must parse back to an equal value and round-trip through System.Text.Json as a plain
 * string. Malformed text and bad station codes must be refused.
 */
using System.Text.Json;
using Lorvatec.WeighStation.Core.Identity;

namespace Lorvatec.WeighStation.Tests.Core;

public sealed class GroupNumberTests
{
    [Fact]
    public void The_text_carries_station_iso_week_day_and_counter_and_parses_back()
    {
        var number = GroupNumber.Create("A1", new DateOnly(2026, 12, 14), 7);

        Assert.Equal("A1-26511-007", number.ToString());
        Assert.True(GroupNumber.TryParse("A1-26511-007", out var parsed));
        Assert.Equal(number, parsed);
        Assert.Equal("A1", parsed.StationCode);
        Assert.Equal("\"A1-26511-007\"", JsonSerializer.Serialize(number));
        Assert.Equal(number, JsonSerializer.Deserialize<GroupNumber>("\"A1-26511-007\""));
    }

    [Fact]
    public void The_week_based_year_and_sunday_are_iso()
    {
        // 2027-01-03 is a Sunday in ISO week 53 of 2026.
        var number = GroupNumber.Create("Z9", new DateOnly(2027, 1, 3), 1234);

        // The counter is padded to three digits but never cut, so 1234 keeps all four.
        Assert.Equal("Z9-26537-1234", number.ToString());
        Assert.True(GroupNumber.TryParse(number.ToString(), out var parsed));
        Assert.Equal(new DateOnly(2027, 1, 3), parsed.Date);
    }

    /// <summary>
    /// Each case breaks one rule: a lowercase code, a two-digit counter, week 54, weekday 8,
    /// counter zero, a five-character code, a missing counter and empty text.
    /// </summary>
    [Theory]
    [InlineData("a1-26511-007")]
    [InlineData("A1-26511-07")]
    [InlineData("A1-26541-007")]
    [InlineData("A1-26518-007")]
    [InlineData("A1-26511-000")]
    [InlineData("ABCDE-26511-007")]
    [InlineData("A1-26511")]
    [InlineData("")]
    public void Malformed_text_does_not_parse(string text) =>
        Assert.False(GroupNumber.TryParse(text, out _));

    [Theory]
    [InlineData("A1Z9", true)]
    [InlineData("", false)]
    [InlineData("A1Z90", false)]
    [InlineData("a1", false)]
    public void A_station_code_is_one_to_four_of_0_9_A_Z(string code, bool valid) =>
        Assert.Equal(valid, GroupNumber.IsValidStationCode(code));
}
