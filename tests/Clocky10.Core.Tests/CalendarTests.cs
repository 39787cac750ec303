/*
 * Checks the local calendar against Madrid wall-clock times from Fx, around the two
 * daylight-saving switches of the test year. Day, week and month intervals must run from local
 * midnight to local midnight, so they last 23 or 25 hours when a switch falls inside them. Weeks
 * must begin on the configured first day. Local times that never happen or happen twice must each
 * map to one UTC instant.
 */
using System.Globalization;

namespace Clocky10.Core.Tests;

using static Fx;

public class CalendarTests
{
    [Theory]
    [InlineData("2026-03-29", 23)] // spring forward
    [InlineData("2026-10-25", 25)] // fall back
    public void DstDaysLastTheirRealLength(string day, int hours) =>
        Assert.Equal(TimeSpan.FromHours(hours), Cal.DayInterval(L(day + " 12:00")).Duration);

    [Fact]
    public void WeekAndMonthRunBetweenLocalMidnightsAcrossDst()
    {
        // Fx.Cal starts weeks on Monday, so the week holding this Sunday starts the Monday before
        // and loses the spring-forward hour: 7 × 24 − 1 = 167 hours.
        var week = Cal.WeekInterval(L("2026-03-29 12:00")); // a Sunday, Monday-first week
        // The month holding the fall-back day gains an hour: 31 × 24 + 1 = 745 hours.
        var month = Cal.MonthInterval(L("2026-10-25 02:00"));

        Assert.Equal(new DateInterval(L("2026-03-23"), L("2026-03-30")), week);
        Assert.Equal(TimeSpan.FromHours(7 * 24 - 1), week.Duration);
        Assert.Equal(new DateInterval(L("2026-10-01"), L("2026-11-01")), month);
        Assert.Equal(TimeSpan.FromHours(31 * 24 + 1), month.Duration);
    }

    /// <summary>
    /// With Saturday first, a Wednesday's weekday number (3) is below Saturday's (6), so the start
    /// must reach back four days to the previous Saturday.
    /// </summary>
    [Theory]
    [InlineData(DayOfWeek.Sunday, "2026-06-13", "2026-06-07")]
    [InlineData(DayOfWeek.Saturday, "2026-06-10", "2026-06-06")] // weekday number below the first day's
    public void WeekStartsOnTheConfiguredDay(DayOfWeek first, string day, string start)
    {
        var calendar = new LocalCalendar(Madrid, first, Es);

        Assert.Equal(L(start), calendar.WeekInterval(L(day + " 12:00")).Start);
    }

    /// <summary>
    /// In the gap the expected UTC uses the +01:00 offset in force before the jump. In the overlap
    /// it uses the first pass, still at +02:00.
    /// </summary>
    [Theory]
    [InlineData("2026-03-29 02:30", "2026-03-29T01:30:00Z")] // nonexistent: offset from before the jump
    [InlineData("2026-10-25 02:30", "2026-10-25T00:30:00Z")] // ambiguous: first pass
    public void FromLocalResolvesDstGapsAndOverlaps(string local, string utc)
    {
        // ParseExact with no styles gives an Unspecified kind, so the value is bare wall time for
        // the calendar to place in its zone.
        var wall = DateTime.ParseExact(local, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

        Assert.Equal(DateTimeOffset.Parse(utc, CultureInfo.InvariantCulture), Cal.FromLocal(wall));
    }

    /// <summary>
    /// One day after noon is noon again, only 23 elapsed hours later.
    /// </summary>
    [Fact]
    public void AddDaysKeepsTheWallClockAcrossDst() =>
        Assert.Equal(L("2026-03-29 12:00"), Cal.AddDays(L("2026-03-28 12:00"), 1));
}
