namespace Clocky10.Core;

/// <summary>
/// Shared queries over an <see cref="IEntryStore"/> used when building reports.
/// </summary>
public static class EntryStoreExtensions {

    /// <summary>Entries overlapping the interval, in full.</summary>
    public static IReadOnlyList<TimeEntry> EntriesOverlapping(this IEntryStore store,
        DateInterval interval, DateTimeOffset? now = null) {

        var reference = now ?? DateTimeOffset.Now;
        // Both bounds are strict, so an entry that only touches the interval's edge is left out.
        // Running entries end at now.
        return store.Entries
            .Where(e => e.Start < interval.End && (e.End ?? reference) > interval.Start)
            .ToList();
    }

    /// <summary>
    /// The last running entry, if any.
    /// </summary>
    public static TimeEntry? RunningEntry(this IEntryStore store) =>
        store.Entries.LastOrDefault(e => e.IsRunning);
}
