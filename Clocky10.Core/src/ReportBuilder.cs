/*
 * Turns time entries into per-period summaries: ReportPeriodExtensions resolves a preset to a
 * DateInterval through LocalCalendar, and ReportBuilder.Build reduces entries against that
 * interval into a Report. Build makes one pass, clipping each entry to the interval and adding the
 * clipped time to running totals keyed by client, by task and by (local day, client). It then
 * turns those totals into sorted slices and day buckets, and each fraction is taken against the
 * grand total. Report derives its per-day average from that total and its count of distinct active
 * days.
 */
namespace Clocky10.Core;

/// <summary>
/// Time split by some axis, sorted most-used first (name breaks ties).
/// Fraction is of everything in the report, not of a column.
/// </summary>
public sealed record ReportSlice(
    string Id,
    string Name,
    string? Subtitle,
    TimeSpan Time,
    double Fraction) {
}

/// <summary>
/// How long one client's work lasted on one local calendar day. Day is the day's
/// start instant, not a date.
/// </summary>
public sealed record DayBucket(
    DateTimeOffset Day,
    string ClientKey,
    string ClientName,
    TimeSpan Time) {

    /// <summary>
    /// Joins the day start in Unix seconds with the client key. A day starting at 1700000000 for
    /// key "k1" gives "1700000000-k1", which is unique because ByDay is keyed by that same pair.
    /// </summary>
    public string Id => $"{Day.ToUnixTimeSeconds()}-{ClientKey}";
}

/// <summary>Everything a report needs for one period, already reduced.</summary>
public sealed record Report(
    DateInterval Interval,
    TimeSpan Total,
    IReadOnlyList<ReportSlice> ByClient,
    IReadOnlyList<ReportSlice> ByTask,
    IReadOnlyList<DayBucket> ByDay,
    IReadOnlyList<TimeEntry> Entries,
    int ActiveDays) {

    /// <summary>
    /// Zero active days gives zero instead of dividing by zero; 10 hours over 4 active days gives
    /// 2h30m.
    /// </summary>
    public TimeSpan AveragePerActiveDay =>
        ActiveDays > 0 ? Total / ActiveDays : TimeSpan.Zero;
}

/// <summary>Periods the reports header offers, in the picker's order.</summary>
public enum ReportPeriod { Today, Yesterday, ThisWeek, LastWeek, ThisMonth, LastMonth, Custom }

/// <summary>
/// Names for the presets the header offers.
/// </summary>
public static class ReportPeriodExtensions {

    /// <summary>
    /// Custom and any value outside the listed cases both map to "custom".
    /// </summary>
    public static string RawValue(this ReportPeriod period) => period switch {
        ReportPeriod.Today => "today",
        ReportPeriod.Yesterday => "yesterday",
        ReportPeriod.ThisWeek => "thisWeek",
        ReportPeriod.LastWeek => "lastWeek",
        ReportPeriod.ThisMonth => "thisMonth",
        ReportPeriod.LastMonth => "lastMonth",
        _ => "custom",
    };

    public static string Label(this ReportPeriod period) => period switch {
        ReportPeriod.Today => "Hoy",
        ReportPeriod.Yesterday => "Ayer",
        ReportPeriod.ThisWeek => "Esta semana",
        ReportPeriod.LastWeek => "Semana pasada",
        ReportPeriod.ThisMonth => "Este mes",
        ReportPeriod.LastMonth => "Mes pasado",
        _ => "Personalizado",
    };

    /// <summary>
    /// The range a preset stands for, or null for <see cref="ReportPeriod.Custom"/>.
    /// </summary>
    public static DateInterval? Interval(this ReportPeriod period, DateTimeOffset? now = null,
        LocalCalendar? calendar = null) {

        // Defaults are used only when an argument is null, so passing both makes the result depend
        // on the inputs alone.
        var calendarLocal = calendar ?? LocalCalendar.Current;
        var current = now ?? DateTimeOffset.Now;

        // Past presets shift the reference instant first and then take the enclosing range: one
        // day back for Yesterday, seven days for LastWeek, one month for LastMonth.
        return period switch {
            ReportPeriod.Today => calendarLocal.DayInterval(current),
            ReportPeriod.Yesterday => calendarLocal.DayInterval(calendarLocal.AddDays(current, -1)),
            ReportPeriod.ThisWeek => calendarLocal.WeekInterval(current),
            ReportPeriod.LastWeek => calendarLocal.WeekInterval(calendarLocal.AddDays(current, -7)),
            ReportPeriod.ThisMonth => calendarLocal.MonthInterval(current),
            ReportPeriod.LastMonth => calendarLocal.MonthInterval(calendarLocal.AddMonths(current, -1)),
            _ => null,
        };
    }
}

/// <summary>Reduces a stream of entries to a <see cref="Report"/>. Pure: no store, no clock.</summary>
public static class ReportBuilder {

    public static Report Build(
        IEnumerable<TimeEntry> entries,
        DateInterval interval,
        ClientLevel level,
        DateTimeOffset? now = null,
        LocalCalendar? calendar = null) {

        // The same reference ends running entries both in TimeIn and in the day split below, so
        // both measure the same overlap.
        var reference = now ?? DateTimeOffset.Now;
        var calendarLocal = calendar ?? LocalCalendar.Current;

        var byClient = new Dictionary<string, (string Name, TimeSpan Time)>();
        var byTask = new Dictionary<string, (string Task, string Client, TimeSpan Time)>();
        var byDay = new Dictionary<(DateTimeOffset Day, string Client), (string Name, TimeSpan Time)>();
        var kept = new List<TimeEntry>();
        var total = TimeSpan.Zero;

        foreach (var entry in entries) {
            var time = entry.TimeIn(interval, reference);
            // Entries with no positive overlap are left out of totals, groupings and the returned
            // entry list.
            if (time <= TimeSpan.Zero) {
                continue;
            }
            kept.Add(entry);
            total += time;

            var client = entry.Task.Location;
            var taskId = entry.Task.Id;
            var clientKey = client.ClientKey(level);
            var clientName = client.ClientName(level);

            // The name recorded for a key is the first one seen; later entries only add time.
            byClient[clientKey] = byClient.TryGetValue(clientKey, out var existingClient)
                ? (existingClient.Name, existingClient.Time + time)
                : (clientName, time);

            byTask[taskId] = byTask.TryGetValue(taskId, out var existingTask)
                ? (existingTask.Task, existingTask.Client, existingTask.Time + time)
                : (entry.Task.Name, clientName, time);

            // The overlap, day by day, attributed to the entry's client at the chosen level.
            var from = entry.Start > interval.Start ? entry.Start : interval.Start;
            // A running entry has no End, so it counts up to the reference instant.
            var to = entry.End ?? reference;
            var until = to < interval.End ? to : interval.End;

            // Cuts the overlap at local day boundaries. An entry from 22:00 to 02:00 next day,
            // fully inside the interval, adds 2h to each day's bucket.
            while (from < until) {
                var day = calendarLocal.DayInterval(from);
                var upto = day.End < until ? day.End : until;
                var key = (day.Start, clientKey);
                var timeInDay = upto - from;
                byDay[key] = byDay.TryGetValue(key, out var existingDay)
                    ? (existingDay.Name, existingDay.Time + timeInDay)
                    : (clientName, timeInDay);
                from = upto;
            }
        }

        // Slices sort by time, largest first, and ties fall back to an ordinal name order.
        var clientSlices = byClient.Select(kv => Slice(kv.Key, kv.Value.Name, null, kv.Value.Time, total))
            .OrderByDescending(s => s.Time)
            .ThenBy(s => s.Name, StringComparer.Ordinal)
            .ToList();

        var taskSlices = byTask.Select(kv => Slice(kv.Key, kv.Value.Task, kv.Value.Client, kv.Value.Time, total))
            .OrderByDescending(s => s.Time)
            .ThenBy(s => s.Name, StringComparer.Ordinal)
            .ToList();

        // Buckets run in chronological order, and clients within a day follow ordinal name order.
        var days = byDay.Select(kv => new DayBucket(kv.Key.Day, kv.Key.Client, kv.Value.Name, kv.Value.Time))
            .OrderBy(b => b.Day)
            .ThenBy(b => b.ClientName, StringComparer.Ordinal)
            .ToList();

        // Distinct day starts, so a day with work for two clients counts once.
        var activeDays = days.Select(b => b.Day).Distinct().Count();

        return new Report(
            interval,
            total,
            clientSlices,
            taskSlices,
            days,
            kept.OrderByDescending(e => e.Start).ToList(),
            activeDays);

        // Total is zero only when nothing was kept; the guard still returns 0 rather than dividing
        // a TimeSpan by zero.
        static double Fraction(TimeSpan slice, TimeSpan total) =>
            total > TimeSpan.Zero ? slice / total : 0d;

        static ReportSlice Slice(string id, string name, string? subtitle, TimeSpan time, TimeSpan total) =>
            new(id, name, subtitle, time, Fraction(time, total));
    }
}
