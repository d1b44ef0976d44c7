using FlowIn.Helpers;
using FlowIn.Models;
using Xunit;

namespace FlowIn.Tests;

public class DayTotalsAndMarkingTypeTests
{
    private static DateTime Utc(int day, int hour) => new(2026, 12, day, hour, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Day_totals_count_only_intervals_started_on_the_Brazil_day_per_modality()
    {
        var intervals = new List<TimeEntryIntervalDto>
        {
            new() { StartedAtUtc = Utc(15, 12), EndedAtUtc = Utc(15, 15) },                     // 09:00–12:00 presencial
            new() { StartedAtUtc = Utc(15, 16), EndedAtUtc = null, IsHomeOffice = true },          // open, runs to now
            new() { StartedAtUtc = Utc(15, 1), EndedAtUtc = Utc(15, 2) },                          // 22:00 of the 14th in Brazil
            new() { StartedAtUtc = Utc(15, 17), EndedAtUtc = Utc(15, 16), IsHomeOffice = true },   // ends before it starts
        };

        var totals = ModalityDayTotals.ComputeDayTotals(intervals, new DateTime(2026, 12, 15), Utc(15, 18));

        Assert.Equal(3 * 3600, totals.PresencialSeconds);
        Assert.Equal(2 * 3600, totals.HomeOfficeSeconds);
        Assert.Equal(5 * 3600, totals.HybridSeconds);
        Assert.True(totals.HasOpenInterval);
        Assert.Equal("Total do dia: 5h (em curso)",
            IntervalDayBoundary.ComputeTotalHoursOfDayCaption(intervals, new DateTime(2026, 12, 15), Utc(15, 18)));
    }

    [Theory]
    [InlineData(3601, false, "Total do dia: 1h 1min")]
    [InlineData(59, true, "Total do dia: 1min (em curso)")]
    [InlineData(-5, false, "Total do dia: 0min")]
    public void Total_caption_rounds_minutes_up_and_marks_an_open_day(double seconds, bool open, string expected) =>
        Assert.Equal(expected, ModalityDayTotals.FormatTotalCaption(seconds, open));

    [Theory]
    [InlineData(" Saída ", MarkingType.Saida)]
    [InlineData("pausa", null)]
    [InlineData(null, null)]
    public void Wire_types_parse_in_any_case_and_accent(string? wire, MarkingType? expected) =>
        Assert.Equal(expected, MarkingTypeExtensions.TryParseWire(wire));

    [Fact]
    public void Wire_values_and_labels_round_trip()
    {
        Assert.Equal("saida", MarkingType.Saida.ToWireString());
        Assert.Equal("Saída", MarkingTypeExtensions.WireToDisplayLabel("saida"));
        Assert.Equal("—", MarkingTypeExtensions.WireToDisplayLabel("pausa"));
    }
}
