using Clocky10.Core;

namespace Clocky10.Services;

/// <summary>
/// Who made a change: the user in this app (Local), or ClickUp's copy arriving through sync
/// (Remote), which must not be sent back.
/// </summary>
public enum ChangeCause
{
    Local,
    Remote,
}

/// <summary>
/// A change to the time log. The payload carries the entries, so a subscriber acts without
/// calling back for them.
/// </summary>
public abstract record TrackerEvent
{
    /// <summary>
    /// Previous is nullable, so subscribers must handle its absence.
    /// </summary>
    public sealed record Started(TimeEntry Entry, TimeEntry? Previous, ChangeCause Cause) : TrackerEvent;

    public sealed record Stopped(TimeEntry Entry, ChangeCause Cause) : TrackerEvent;

    public sealed record Discarded(TimeEntry Entry, ChangeCause Cause) : TrackerEvent;

    /// <summary>
    /// Has no cause field; Trimmed holds overlapping entries that were shortened, Removed those
    /// deleted.
    /// </summary>
    public sealed record StartAdjusted(
        TimeEntry Entry,
        IReadOnlyList<TimeEntry> Trimmed,
        IReadOnlyList<TimeEntry> Removed) : TrackerEvent;
}
