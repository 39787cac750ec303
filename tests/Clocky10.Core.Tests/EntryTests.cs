/*
 * Tests the local time-entry layer with entries built by Fx from Madrid wall times. It covers the
 * JSON store's round trip through a file and the overlap and running-entry queries on any
 * IEntryStore. It also covers how much of an entry falls inside an interval and
 * StartAdjustment.Plan. Plan takes a requested start, the running entry, all entries, now and the
 * calendar. It returns the running entry with its new start, plus the entries to trim and to
 * remove. Most cases check where an entry exactly touches the new start or the interval edges.
 */
namespace Clocky10.Core.Tests;

using static Fx;

public class EntryTests
{
    // ---- store ----

    [Fact]
    public void StoreUpsertsDeletesAndReadsBackAfterReload()
    {
        // Each test gets its own temporary directory, deleted in finally even when an assertion
        // fails.
        var dir = Directory.CreateTempSubdirectory("clocky-test-").FullName;
        try
        {
            var store = new JsonEntryStore(dir, "entries.json");
            var a = Entry(Task("a", "Deploy", Folder("f1", "Acme")), "2026-06-10 09:00", "2026-06-10 10:00");
            var b = Entry(Task("b"), "2026-06-10 10:00", "2026-06-10 11:00");
            var c = Entry(Task("c"), "2026-06-10 11:00"); // running
            store.Upsert(a);
            store.Upsert(b);
            store.Upsert(c);
            // A record `with` keeps the Id, so Upsert replaces the stored a in its slot rather
            // than adding a fourth entry.
            store.Upsert(a with { Note = "edited" }); // same id: replaced in place
            store.Delete(b.Id);

            // A fresh store over the same file shows the changes were written to disk, not only
            // kept in memory.
            var reloaded = new JsonEntryStore(dir, "entries.json").Entries;

            // Record equality compares values: the edited a keeps its first place, c follows, and
            // b is gone.
            Assert.Equal([a with { Note = "edited" }, c], reloaded);
        }
        finally { Directory.Delete(dir, recursive: true); }
    }

    [Theory]
    [InlineData(null)]          // missing
    [InlineData("[{\"id\": ")]  // cut off mid-write
    public void LoadGivesNullForAMissingOrCorruptFile(string? content)
    {
        var dir = Directory.CreateTempSubdirectory("clocky-test-").FullName;
        try
        {
            var path = Path.Combine(dir, "entries.json");
            if (content is not null) File.WriteAllText(path, content);

            // A missing file and truncated JSON both give null rather than an exception.
            Assert.Null(new JsonFile<List<TimeEntry>>(path).Load());
        }
        finally { Directory.Delete(dir, recursive: true); }
    }

    // ---- queries over the store ----

    [Fact]
    public void OverlappingLeavesOutEntriesThatOnlyTouchTheEdges()
    {
        // The interval is 10:00–12:00. e1 ends exactly at its start and e2 starts exactly at its
        // end, so neither counts. e3 passes the start by one minute.
        var endsAtStart = Entry(Task("e1"), "2026-06-10 09:00", "2026-06-10 10:00");
        var startsAtEnd = Entry(Task("e2"), "2026-06-10 12:00", "2026-06-10 12:30");
        var crossesStart = Entry(Task("e3"), "2026-06-10 09:00", "2026-06-10 10:01");
        // A running entry reaches up to now, 13:00, so it overlaps the interval.
        var running = Entry(Task("e4"), "2026-06-10 11:00");
        var store = new MemoryStore(endsAtStart, startsAtEnd, crossesStart, running);

        var found = store.EntriesOverlapping(new DateInterval(L("2026-06-10 10:00"), L("2026-06-10 12:00")), L("2026-06-10 13:00"));

        Assert.Equal([crossesStart, running], found);
    }

    [Fact]
    public void RunningEntryIsTheLastOneWithoutEnd()
    {
        // Two entries have no end, and the last of them is the running one. A store with only
        // finished entries has none.
        var first = Entry(Task("r1"), "2026-06-10 08:00");
        var last = Entry(Task("r2"), "2026-06-10 09:00");
        var done = Entry(Task("d"), "2026-06-10 10:00", "2026-06-10 11:00");

        Assert.Same(last, new MemoryStore(first, last, done).RunningEntry());
        Assert.Null(new MemoryStore(done).RunningEntry());
    }

    // ---- time of an entry ----

    [Theory]
    [InlineData("2026-06-10 09:00", "2026-06-10 11:00", 60)]  // 9–11 against 10–12
    [InlineData("2026-06-10 13:00", "2026-06-10 14:00", 0)]   // disjoint
    [InlineData("2026-06-10 11:00", null, 30)]                // running, up to now (11:30)
    public void TimeInIsTheOverlapWithTheInterval(string start, string? end, int minutes)
    {
        // Each expected value is the earlier end minus the later start, floored at zero. For 9–11
        // against 10–12 that is 11:00 − 10:00 = 60 minutes.
        var interval = new DateInterval(L("2026-06-10 10:00"), L("2026-06-10 12:00"));

        Assert.Equal(TimeSpan.FromMinutes(minutes), Entry(Task("t"), start, end).TimeIn(interval, L("2026-06-10 11:30")));
    }

    [Fact]
    public void DurationIgnoresNowWhenFinishedAndNeverGoesNegative()
    {
        // The entry is finished, so the now passed in is ignored: one hour, not nine.
        Assert.Equal(TimeSpan.FromHours(1), Entry(Task("t"), "2026-06-10 09:00", "2026-06-10 10:00").Duration(L("2026-06-10 18:00")));
        // End before start gives zero rather than a negative span.
        Assert.Equal(TimeSpan.Zero, Entry(Task("t"), "2026-06-10 10:00", "2026-06-10 09:00").Duration());
    }

    // ---- start adjustment ----

    [Fact]
    public void MovingStartEarlierTrimsThePreviousEntryAndRemovesCoveredOnes()
    {
        // The start moves from 11:00 to 09:30. e1 ends before 09:30 and stays; e2 crosses it and
        // is cut to end there; e3 lies wholly after it and is removed. The other open entry, e4,
        // is neither trimmed nor removed.
        var running = Entry(Task("r"), "2026-06-10 11:00");
        var before = Entry(Task("e1"), "2026-06-10 08:00", "2026-06-10 09:00");
        var crossing = Entry(Task("e2"), "2026-06-10 09:00", "2026-06-10 10:00");
        var covered = Entry(Task("e3"), "2026-06-10 10:00", "2026-06-10 10:45");
        var otherRunning = Entry(Task("e4"), "2026-06-10 10:30");

        var plan = StartAdjustment.Plan(L("2026-06-10 09:30"), running,
            [before, crossing, covered, otherRunning, running], L("2026-06-10 12:00"), Cal);

        // The returned running entry has the new start and StartEdited set.
        Assert.Equal(L("2026-06-10 09:30"), plan.Running.Start);
        Assert.True(plan.Running.StartEdited);
        Assert.Equal([crossing with { End = L("2026-06-10 09:30") }], plan.Trimmed);
        Assert.Equal([covered], plan.Removed);
    }

    [Theory]
    [InlineData("2026-06-10 11:00", "2026-06-10 13:00", "2026-06-10 12:00")] // future → now
    [InlineData("2026-06-10 11:00", "2026-06-09 22:00", "2026-06-10 00:00")] // not before today
    [InlineData("2026-06-09 20:00", "2026-06-09 18:00", "2026-06-09 20:00")] // started yesterday: its own start
    public void NewStartIsClampedBetweenEarliestAndNow(string runningStart, string requested, string expected)
    {
        // Now is 12:00 today. A later request is pulled back to now, a request before today's
        // midnight is raised to it, and an entry started yesterday cannot move before its own
        // start.
        var plan = StartAdjustment.Plan(L(requested), Entry(Task("r"), runningStart), [], L("2026-06-10 12:00"), Cal);

        Assert.Equal(L(expected), plan.Running.Start);
    }

    [Fact]
    public void EntriesMeetingTheNewStartExactly()
    {
        // e1 ends exactly at the new start 10:00 and is left alone. e2 starts exactly there, so it
        // counts as covered and is removed.
        var endsThere = Entry(Task("e1"), "2026-06-10 09:00", "2026-06-10 10:00");
        var startsThere = Entry(Task("e2"), "2026-06-10 10:00", "2026-06-10 10:15");

        var plan = StartAdjustment.Plan(L("2026-06-10 10:00"), Entry(Task("r"), "2026-06-10 11:00"),
            [endsThere, startsThere], L("2026-06-10 12:00"), Cal);

        Assert.Empty(plan.Trimmed);
        Assert.Equal([startsThere], plan.Removed);
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData("2026-06-10 09:00", "2026-06-10 09:30")] // before the new start: raised
    [InlineData("2026-06-10 11:30", "2026-06-10 11:30")] // after it: kept
    public void LastConfirmationIsNeverBeforeTheNewStart(string? confirmed, string? expected)
    {
        // LastConfirmedAt is raised to the new start when it was earlier, kept when later, and
        // stays null when unset.
        var running = Entry(Task("r"), "2026-06-10 11:00") with { LastConfirmedAt = confirmed is null ? null : L(confirmed) };

        var plan = StartAdjustment.Plan(L("2026-06-10 09:30"), running, [], L("2026-06-10 12:00"), Cal);

        Assert.Equal(expected is null ? null : L(expected), plan.Running.LastConfirmedAt);
    }
}
