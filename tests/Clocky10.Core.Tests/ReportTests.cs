/*
 * Checks ReportBuilder and ReportPeriod together. A period turns a reference instant into a
 * whole-day interval with an exclusive end. Build clips each entry to that interval and sums time
 * per client, per task and per local day. It also reports active days, the average per active day
 * and the entries that overlap the interval.
 */
namespace Clocky10.Core.Tests;

using static Fx;

public class ReportTests
{
    /// <summary>
    /// The two folders have distinct ids and names, so at ClientLevel.Folder they become two
    /// separate clients.
    /// </summary>
    private static readonly TaskLocation Acme = Folder("f1", "Acme"), Beta = Folder("f2", "Beta");

    [Fact]
    public void WeekReportSplitsByClientTaskAndDay()
    {
        var now = L("2026-06-10 12:00"); // Wednesday
        var acrossMidnight = Entry(Task("t1", "Deploy", Acme), "2026-06-08 22:00", "2026-06-09 02:00");
        var review = Entry(Task("t2", "Review", Acme), "2026-06-10 08:00", "2026-06-10 09:00");
        var running = Entry(Task("t3", "Call", Beta), "2026-06-10 10:00");
        var lastWeek = Entry(Task("t4", "Old", Beta), "2026-06-05 10:00", "2026-06-05 11:00");

        // The week containing Wednesday 10 June starts on Monday the 8th, so the entry on 5 June
        // falls outside it.
        var interval = ReportPeriod.ThisWeek.Interval(now, Cal)!.Value;
        var r = ReportBuilder.Build([lastWeek, acrossMidnight, review, running], interval, ClientLevel.Folder, now, Cal);

        // The 7 hours are Deploy 4 (22:00 to 02:00), Review 1, and the running Call counted from
        // 10:00 up to now at 12:00, which gives 2.
        Assert.Equal(TimeSpan.FromHours(7), r.Total);
        Assert.Equal(new[] { ("Acme", 5.0, 5 / 7.0), ("Beta", 2.0, 2 / 7.0) },
            r.ByClient.Select(s => (s.Name, s.Time.TotalHours, s.Fraction)));
        // Tasks are ordered by time, largest first (4, 2 and 1 hours), and each subtitle holds the
        // client name.
        Assert.Equal(new (string, string?, double)[] { ("Deploy", "Acme", 4.0), ("Call", "Beta", 2.0), ("Review", "Acme", 1.0) },
            r.ByTask.Select(s => (s.Name, s.Subtitle, s.Time.TotalHours)));
        // The entry crossing midnight splits into 2 hours on the 8th and 2 hours on the 9th. On
        // the 10th, Acme's bucket comes before Beta's.
        Assert.Equal(new[]
        {
            (L("2026-06-08"), "Acme", 2.0), (L("2026-06-09"), "Acme", 2.0),
            (L("2026-06-10"), "Acme", 1.0), (L("2026-06-10"), "Beta", 2.0),
        }, r.ByDay.Select(b => (b.Day, b.ClientName, b.Time.TotalHours)));
        Assert.Equal(3, r.ActiveDays);
        // 420 minutes over 3 active days gives 140 minutes per day.
        Assert.Equal(TimeSpan.FromMinutes(140), r.AveragePerActiveDay);
        // Entries come back with the latest start first, and the entry from the previous week is
        // left out.
        Assert.Equal([running, review, acrossMidnight], r.Entries);
    }

    [Theory]
    [InlineData(ReportPeriod.Today, "2026-03-31", "2026-04-01")]
    [InlineData(ReportPeriod.Yesterday, "2026-03-30", "2026-03-31")]
    [InlineData(ReportPeriod.ThisWeek, "2026-03-30", "2026-04-06")]
    [InlineData(ReportPeriod.LastWeek, "2026-03-23", "2026-03-30")]
    [InlineData(ReportPeriod.ThisMonth, "2026-03-01", "2026-04-01")]
    [InlineData(ReportPeriod.LastMonth, "2026-02-01", "2026-03-01")] // 31 Mar − 1 month clamps to 28 Feb
    public void PeriodIntervalsAreWholeLocalDaysWeeksAndMonths(ReportPeriod period, string start, string end)
    {
        // 31 March 2026 is a Tuesday, so both week rows start on a Monday. Each end is the start
        // of the next day, week or month; Today, for example, runs from 31 March to 1 April.
        var interval = period.Interval(L("2026-03-31 12:00"), Cal);

        Assert.Equal(new DateInterval(L(start), L(end)), interval);
    }

    [Fact]
    public void CustomPeriodHasNoInterval() =>
        Assert.Null(ReportPeriod.Custom.Interval(L("2026-03-31 12:00"), Cal));

    [Fact]
    public void EntryCrossingTheIntervalCountsOnlyTheInsidePart()
    {
        var entry = Entry(Task("t1", "Deploy", Acme), "2026-06-09 22:00", "2026-06-10 03:00");
        var today = ReportPeriod.Today.Interval(L("2026-06-10 12:00"), Cal)!.Value;

        var r = ReportBuilder.Build([entry], today, ClientLevel.Folder, L("2026-06-10 12:00"), Cal);

        // Only 00:00 to 03:00 on the 10th lies inside Today, so 3 of the entry's 5 hours count.
        Assert.Equal(TimeSpan.FromHours(3), r.Total);
        Assert.Equal(new[] { (L("2026-06-10"), 3.0) }, r.ByDay.Select(b => (b.Day, b.Time.TotalHours)));
        Assert.Equal(L("2026-06-09 22:00"), Assert.Single(r.Entries).Start); // returned unclipped
    }

    [Fact]
    public void DaySplitFollowsLocalMidnightsAcrossDst()
    {
        // The clocks fall back on Sunday 25 October, so that local day lasts 25 hours. The entry
        // then splits into 12 + 25 + 12 hours.
        var entry = Entry(Task("t1", "Deploy", Acme), "2026-10-24 12:00", "2026-10-26 12:00");
        var interval = new DateInterval(L("2026-10-24"), L("2026-10-27"));

        var r = ReportBuilder.Build([entry], interval, ClientLevel.Folder, L("2026-10-27"), Cal);

        Assert.Equal(new[] { 12.0, 25.0, 12.0 }, r.ByDay.Select(b => b.Time.TotalHours));
    }

    [Fact]
    public void SlicesAreKeyedByIdNotByName()
    {
        // The folder name matches Acme but the id differs. Client and task slices stay apart,
        // giving 2 of each even though the task names match too.
        var otherAcme = Folder("f9", "Acme");
        var a = Entry(Task("t1", "Same", Acme), "2026-06-10 08:00", "2026-06-10 09:00");
        var b = Entry(Task("t2", "Same", otherAcme), "2026-06-10 09:00", "2026-06-10 10:00");

        var r = ReportBuilder.Build([a, b], Cal.DayInterval(L("2026-06-10")), ClientLevel.Folder, L("2026-06-10 12:00"), Cal);

        Assert.Equal(2, r.ByClient.Count);
        Assert.Equal(2, r.ByTask.Count);
    }

    [Fact]
    public void EmptyReportAveragesZero()
    {
        // With no entries, ActiveDays is 0 and the average comes out as zero rather than a
        // division by zero.
        var r = ReportBuilder.Build([], Cal.DayInterval(L("2026-06-10")), ClientLevel.Folder, L("2026-06-10 12:00"), Cal);

        Assert.Equal(0, r.ActiveDays);
        Assert.Equal(TimeSpan.Zero, r.AveragePerActiveDay);
        Assert.Empty(r.ByClient);
    }
}
