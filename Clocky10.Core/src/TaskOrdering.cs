namespace Clocky10.Core;

public static class TaskOrdering
{
    /// <summary>Earliest due date first; tasks without a date sink to the bottom.</summary>
    public static IReadOnlyList<TaskRef> ByDueDate(IEnumerable<TaskRef> tasks)
        => tasks.Order(Comparer<TaskRef>.Create(CompareByDueDate)).ToList();

    private static int CompareByDueDate(TaskRef? a, TaskRef? b)
    {
        // Null tasks sort after every non-null task.
        if (a is null || b is null) return a is not null ? -1 : b is null ? 0 : 1;

        return (a.DueDate, b.DueDate) switch
        {
            ({ } da, { } db) => da != db ? da.CompareTo(db) : string.CompareOrdinal(a.Name, b.Name),
            ({ }, null) => -1,
            (null, { }) =>  1,
            _ => (b.UpdatedAt ?? DateTimeOffset.MinValue).CompareTo(a.UpdatedAt ?? DateTimeOffset.MinValue),
        };
    }

    /// <summary>
    /// Used on refresh to decide whether a task should stay in "Recents": it leaves once it's done,
    /// once it was completed after you last worked on it, or when its due date moved later.
    /// </summary>
    public static bool StaysInRecents(TaskRef snapshot, TaskRef fresh, DateTimeOffset? completedAt, DateTimeOffset lastWorked)
    {
        if (fresh.IsDone) return false;
        // A completion at exactly lastWorked also removes the task.
        if (completedAt is { } at && at >= lastWorked) return false;
        // Only a later due date removes the task. An earlier or cleared date keeps it.
        if (snapshot.DueDate is { } dueAtWork && fresh.DueDate is { } freshDue && freshDue > dueAtWork) return false;
        return true;
    }
}
