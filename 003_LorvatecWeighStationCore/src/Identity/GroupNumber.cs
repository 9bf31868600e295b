using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorvatec.WeighStation.Core.Identity;

/// <summary>
/// A group's number as people read it, <c>[STATION]-[JJWWD]-[COUNTER]</c>: the station code, the
/// ISO week-based year's last two digits, the ISO week and the ISO weekday (1 = Monday), then the
/// day's counter with at least three digits. Station A1 on 2026-12-14 with counter 7 is
/// <c>A1-26511-007</c>.
/// </summary>
/// <remarks>
/// Compared by value, written to JSON as its text, and parsed from a route by <see cref="TryParse(string?, out GroupNumber)"/>.
/// </remarks>
[JsonConverter(typeof(GroupNumberJsonConverter))]
public readonly record struct GroupNumber
{
    private const int MaxStationCodeLength = 4;

    private GroupNumber(string stationCode, DateOnly date, int counter)
    {
        StationCode = stationCode;
        Date = date;
        Counter = counter;
    }

    public string StationCode { get; }

    /// <summary>The station's local day the number was issued on.</summary>
    public DateOnly Date { get; }

    public int Counter { get; }

    public static GroupNumber Create(string stationCode, DateOnly date, int counter)
    {
        if (!IsValidStationCode(stationCode))
            throw new ArgumentException($"'{stationCode}' is not a station code: 1 to {MaxStationCodeLength} characters from 0-9 A-Z.", nameof(stationCode));
        ArgumentOutOfRangeException.ThrowIfLessThan(counter, 1);
        return new GroupNumber(stationCode, date, counter);
    }

    /// <summary>One to four characters, each a digit or an upper-case letter (ADR 0004).</summary>
    public static bool IsValidStationCode([NotNullWhen(true)] string? stationCode) =>
        stationCode is { Length: >= 1 and <= MaxStationCodeLength }
        && stationCode.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'Z');

    public override string ToString()
    {
        var day = Date.ToDateTime(TimeOnly.MinValue);
        int weekday = day.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)day.DayOfWeek;
        return string.Create(CultureInfo.InvariantCulture,
            $"{StationCode}-{ISOWeek.GetYear(day) % 100:D2}{ISOWeek.GetWeekOfYear(day):D2}{weekday}-{Counter:D3}");
    }

    public static bool TryParse([NotNullWhen(true)] string? text, out GroupNumber number)
    {
        number = default;
        string[] parts = text?.Split('-') ?? [];
        if (parts is not [var station, var day, var counterText]
            || !IsValidStationCode(station)
            || day.Length != 5 || !day.All(char.IsAsciiDigit)
            || counterText.Length < 3 || !counterText.All(char.IsAsciiDigit)
            || !int.TryParse(counterText, NumberStyles.None, CultureInfo.InvariantCulture, out int counter)
            || counter < 1)
        {
            return false;
        }

        int year = 2000 + int.Parse(day[..2], CultureInfo.InvariantCulture);
        int week = int.Parse(day[2..4], CultureInfo.InvariantCulture);
        int weekday = day[4] - '0';
        if (week < 1 || week > ISOWeek.GetWeeksInYear(year) || weekday is < 1 or > 7)
        {
            return false;
        }

        var date = ISOWeek.ToDateTime(year, week, weekday == 7 ? DayOfWeek.Sunday : (DayOfWeek)weekday);
        number = new GroupNumber(station, DateOnly.FromDateTime(date), counter);
        return true;
    }

    /// <summary>The text form in JSON, both ways.</summary>
    private sealed class GroupNumberJsonConverter : JsonConverter<GroupNumber>
    {
        public override GroupNumber Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            TryParse(reader.GetString(), out var number)
                ? number
                : throw new JsonException($"'{reader.GetString()}' is not a group number.");

        public override void Write(Utf8JsonWriter writer, GroupNumber value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString());
    }
}
