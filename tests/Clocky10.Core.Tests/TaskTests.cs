/*
 * Checks the task helpers. Search ignores accents and case and ranks by match kind plus a recency
 * bonus. Due labels carry an urgency and follow the calendar's culture and local days. Tests also
 * cover ordering by due date, the rule for staying in recents, and the list of tasks hidden for
 * the local day, including its JSON round trip.
 */
using System.Globalization;

namespace Clocky10.Core.Tests;

using static Fx;

public class TaskTests
{
    /// <summary>
    /// Only d's folder contains "información", so "info" reaches d through its context alone. "Otra
    /// cosa" matches no query used here.
    /// </summary>
    private static readonly TaskRef[] Tasks =
    [
        Task("c", "Desinformación"),
        Task("x", "Otra cosa"),
        Task("d", "Llamada", new TaskLocation { FolderName = "Información SL" }),
        Task("b", "Nuevo informe"),
        Task("a", "Informe anual"),
    ];

    private static string[] Ids(IEnumerable<TaskRef> tasks) => tasks.Select(t => t.Id).ToArray();

    // ---- search ----

    [Fact]
    public void SearchRanksStartsWithThenWordThenContainsThenContextPlusRecency()
    {
        // c only contains the term (10) but was used last (+15), so it passes the word match (20).
        var found = TaskSearch.Search("info", Tasks, ClientLevel.Folder, recentIds: ["c"]);

        // a ranks first because its name starts with the term. b matches at the start of a word
        // and d only through its folder, while x is dropped.
        Assert.Equal(["a", "c", "b", "d"], Ids(found));
    }

    [Theory]
    [InlineData("cafe", "Café")]
    [InlineData("ÁRBOL", "arbol")]
    public void SearchIgnoresAccentsAndCase(string query, string name) =>
        Assert.Single(TaskSearch.Search(query, [Task("t", name)], ClientLevel.Folder));

    [Fact]
    public void SearchNeedsEveryTerm() =>
        Assert.Equal(["b"], Ids(TaskSearch.Search("informe nuevo", Tasks, ClientLevel.Folder)));

    [Theory]
    [InlineData(14, "q")] // last position with a bonus (+1)
    [InlineData(15, "p")] // 16th and later: nothing
    public void RecencyBonusFadesOutAtTheSixteenthPosition(int rank, string first)
    {
        // The fillers put q at zero-based index rank, so a rank of 14 makes q the 15th entry. Both
        // names score the same, so without the bonus p stays first.
        var recent = Enumerable.Range(0, rank).Select(i => $"other{i}").Append("q").ToList();

        var found = TaskSearch.Search("informe", [Task("p", "Informe A"), Task("q", "Informe B")], ClientLevel.Folder, recent);

        Assert.Equal(first, found[0].Id);
    }

    [Fact]
    public void SearchTieGoesToTheShorterName() =>
        Assert.Equal(["s", "l"], Ids(TaskSearch.Search("informe", [Task("l", "Informe largo"), Task("s", "Informe")], ClientLevel.Folder)));

    [Fact]
    public void BlankQueryKeepsTheFirstTasksInOrder() =>
        Assert.Equal(["c", "x"], Ids(TaskSearch.Search("  ", Tasks, ClientLevel.Folder, limit: 2)));

    // ---- due labels (now: Wednesday 10 June 2026, 12:00) ----

    [Theory]
    [InlineData("2026-06-09", false, "Vencida", DueUrgency.Overdue)]
    [InlineData("2026-06-10 09:05", true, "Vencida", DueUrgency.Overdue)] // timed, earlier today
    [InlineData("2026-06-10", false, "Hoy", DueUrgency.Today)]            // date-only lasts all day
    [InlineData("2026-06-10 18:05", true, "Hoy 18:05", DueUrgency.Today)]
    [InlineData("2026-06-11", false, "Mañana", DueUrgency.Tomorrow)]
    [InlineData("2026-06-16", false, "Mar 16", DueUrgency.ThisWeek)]      // 6 days ahead
    [InlineData("2026-06-17", false, "17 jun", DueUrgency.Later)]         // 7 days ahead
    [InlineData("2027-01-05", false, "5 ene 27", DueUrgency.Later)]
    [InlineData(null, false, null, null)]
    public void DueLabels(string? due, bool hasTime, string? text, DueUrgency? urgency)
    {
        // The with expression yields a task that differs only in its due date and whether that
        // date has a time.
        var task = Task("t") with { DueDate = due is null ? null : L(due), DueHasTime = hasTime };

        // Now is fixed at Wednesday noon. 16 June, six days ahead, shows a weekday. 17 June, seven
        // days ahead, shows day and month. A date in the next year adds a two-digit year.
        var label = DueLabel.Make(task, L("2026-06-10 12:00"), Cal);

        Assert.Equal(text, label?.Text);
        Assert.Equal(urgency, label?.Urgency);
    }

    [Fact]
    public void DueLabelCountsLocalDaysNotUtcDays()
    {
        // 00:30 in Madrid is still the previous day in UTC.
        var task = Task("t") with { DueDate = L("2026-06-11 18:00"), DueHasTime = true };

        // Now falls on the local 11 June, so an 18:00 due time the same day reads as today.
        Assert.Equal("Hoy 18:00", DueLabel.Make(task, L("2026-06-11 00:30"), Cal)?.Text);
    }

    [Fact]
    public void DueLabelDropsAbbreviationDots()
    {
        // 12 June 2026 is a Friday, two days after now, so the label takes the weekday form. It is
        // capitalised and loses the trailing dot.
        var catalan = new LocalCalendar(Madrid, DayOfWeek.Monday, CultureInfo.GetCultureInfo("ca-ES"));
        var task = Task("t") with { DueDate = L("2026-06-12") };

        Assert.Equal("Dv 12", DueLabel.Make(task, L("2026-06-10 12:00"), catalan)?.Text); // ICU gives "dv."
    }

    // ---- ordering ----

    [Fact]
    public void ByDueDateSortsDatedFirstThenUndatedByLastUpdate()
    {
        // Builds a task whose due and update times are left unset when the argument is null.
        TaskRef T(string id, string? due, string? updated) =>
            Task(id) with { DueDate = due is null ? null : L(due), UpdatedAt = updated is null ? null : L(updated) };

        var sorted = TaskOrdering.ByDueDate(
        [
            T("z", "2026-06-12", null), T("old", null, "2026-06-01"), T("none", null, null),
            T("y", "2026-06-12", null), T("new", null, "2026-06-05"), T("first", "2026-06-11", null),
        ]);

        // Dated tasks come first in ascending due order, and the tie on 12 June puts y before z.
        // Undated tasks follow, newest update first, with the task that has no update last.
        Assert.Equal(["first", "y", "z", "new", "old", "none"], Ids(sorted));
    }

    [Theory]
    [InlineData("closed", null, "2026-06-10", false)]
    [InlineData(null, 0, "2026-06-10", false)]    // completed exactly when last worked
    [InlineData(null, -1, "2026-06-10", true)]    // completed before
    [InlineData(null, null, "2026-06-11", false)] // due moved later
    [InlineData(null, null, "2026-06-09", true)]  // due moved earlier
    [InlineData(null, null, null, true)]          // due cleared
    public void StaysInRecents(string? statusType, int? completedMinutes, string? freshDue, bool stays)
    {
        var lastWorked = L("2026-06-08 10:00");
        // completedMinutes shifts completion relative to the last work time; null means the task
        // is not completed.
        DateTimeOffset? completedAt = completedMinutes is { } m ? lastWorked.AddMinutes(m) : null;
        var snapshot = Task("t") with { DueDate = L("2026-06-10") };
        var fresh = snapshot with { StatusType = statusType, DueDate = freshDue is null ? null : L(freshDue) };

        // Across the rows, a task leaves recents when it is closed, completed at or after its last
        // work, or its due date moved later. Otherwise it stays.
        Assert.Equal(stays, TaskOrdering.StaysInRecents(snapshot, fresh, completedAt, lastWorked));
    }

    // ---- hidden for today ----

    [Fact]
    public void HiddenTasksComeBackTheNextDayAndArePruned()
    {
        var hidden = new DailyHiddenTasks();
        hidden.Hide(Task("a"), L("2026-06-10 09:00"), Cal);
        hidden.Hide(Task("b"), L("2026-06-10 18:00"), Cal);
        var tomorrow = L("2026-06-11");

        Assert.True(hidden.IsHidden("a", L("2026-06-10 23:59"), Cal));
        // The task hidden most recently is listed first, so b (hidden at 18:00) comes before a
        // (hidden at 09:00).
        Assert.Equal(["b", "a"], Ids(hidden.HiddenTasks(L("2026-06-10 23:59"), Cal)));
        Assert.False(hidden.IsHidden("a", tomorrow, Cal));
        Assert.Empty(hidden.HiddenIds(tomorrow, Cal));
        // Prune returns true only when it removes something. The first call on the next day
        // empties Entries, and the second finds nothing left to remove.
        Assert.True(hidden.Prune(tomorrow, Cal));
        Assert.Empty(hidden.Entries);
        Assert.False(hidden.Prune(tomorrow, Cal));
    }

    [Fact]
    public void HiddenTodayMeansTheLocalDay()
    {
        var hidden = new DailyHiddenTasks();
        // Hidden at 00:30 local time on the 11th, the task is still hidden at 23:00 that same
        // local day. The day is therefore taken from local time.
        hidden.Hide(Task("a"), L("2026-06-11 00:30"), Cal); // 22:30 UTC on the 10th

        Assert.True(hidden.IsHidden("a", L("2026-06-11 23:00"), Cal));
    }

    [Fact]
    public void HiddenTasksStayEditableAfterReload()
    {
        // Each run gets its own temporary directory, and the finally block deletes it even when an
        // assertion fails.
        var dir = Directory.CreateTempSubdirectory("clocky-test-").FullName;
        try
        {
            var file = new JsonFile<DailyHiddenTasks>(Path.Combine(dir, "hidden.json"));
            var saved = new DailyHiddenTasks();
            saved.Hide(Task("a"), L("2026-06-10 09:00"), Cal);
            file.Save(saved);

            // The instance read back from JSON must accept further Hide and Unhide calls. Hiding b
            // and unhiding a leaves only b hidden.
            var loaded = file.Load()!;
            Assert.True(loaded.IsHidden("a", L("2026-06-10 12:00"), Cal));
            loaded.Hide(Task("b"), L("2026-06-10 10:00"), Cal);
            loaded.Unhide("a");

            Assert.Equal(["b"], loaded.HiddenIds(L("2026-06-10 12:00"), Cal));
        }
        finally { Directory.Delete(dir, recursive: true); }
    }
}
