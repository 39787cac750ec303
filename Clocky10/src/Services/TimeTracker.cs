using System.Windows.Threading;
using Clocky10.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Clocky10.Services;

/// <summary>
/// Holds the single running time entry and exposes the live clock.
///
/// Only one entry can be running at a time: starting a new task ends the previous one.
/// Observers receive a <see cref="TrackerEvent"/> for every change.
/// </summary>
public sealed class TimeTracker : ObservableObject
{
    private readonly DispatcherTimer _ticker;
    private TimeEntry? _current;
    private int _revision;
    private DateTimeOffset _now = DateTimeOffset.Now;

    public event Action<TrackerEvent>? Events;

    /// <summary>Entries shorter than this are discarded rather than saved when stopped.</summary>
    public TimeSpan MinimumEntry { get; set; } = TimeSpan.FromSeconds(10);

    public IEntryStore Store { get; }

    public TimeTracker(IEntryStore store)
    {
        Store = store;
        // Resumes an entry that the store still holds as running.
        _current = store.RunningEntry();

        _ticker = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        // Elapsed changes only on these ticks. Between ticks it stays fixed at the last tick's
        // time.
        _ticker.Tick += (_, _) => Now = DateTimeOffset.Now;
        _ticker.Start();
    }

    /// <summary>The entry being timed right now, or null when idle.</summary>
    public TimeEntry? Current
    {
        get => _current;
        private set
        {
            if (SetProperty(ref _current, value))
            {
                OnPropertyChanged(nameof(IsRunning));
                OnPropertyChanged(nameof(Elapsed));
            }
        }
    }

    /// <summary>The current wall-clock time, refreshed once per second. Drives all elapsed-time displays.</summary>
    public DateTimeOffset Now
    {
        get => _now;
        private set
        {
            if (SetProperty(ref _now, value))
                OnPropertyChanged(nameof(Elapsed));
        }
    }

    /// <summary>Incremented whenever the entry list changes, so windows know to reload.</summary>
    public int Revision
    {
        get => _revision;
        private set => SetProperty(ref _revision, value);
    }

    public bool IsRunning => _current != null;

    /// <summary>Live duration of the running entry, or zero when idle.</summary>
    public TimeSpan Elapsed => _current?.Duration(_now) ?? TimeSpan.Zero;

    /// <summary>How long the user has been away from this task since they last confirmed they were working.</summary>
    public TimeSpan SinceLastConfirmation
    {
        get
        {
            var current = _current;
            // When the entry was never confirmed, time away counts from its start.
            return current == null ? TimeSpan.Zero : _now - (current.LastConfirmedAt ?? current.Start);
        }
    }

    /// <param name="at">When the task changed. Defaults to now.</param>
    /// <param name="remoteId">When another machine started this, the provider id its log entry carries. A
    /// running entry of the same task is left alone and only takes on this id.</param>
    public void Start(TaskRef task, EntryOrigin origin = EntryOrigin.MenuBar, DateTimeOffset? at = null, string? remoteId = null,
        ChangeCause cause = ChangeCause.Local)
    {
        var when = at ?? DateTimeOffset.Now;

        // Starting the task that is already running keeps its original start and raises no event.
        if (_current is { } running && running.Task.Id == task.Id)
        {
            if (remoteId is not null && running.RemoteId != remoteId) SetRemoteId(remoteId);
            return;
        }

        // The previous entry ends at the same instant the new one starts, so there is no gap
        // between them.
        var closed = Close(when);

        var entry = new TimeEntry { Task = task, Start = when, Origin = origin, RemoteId = remoteId, LastConfirmedAt = when };
        Store.Upsert(entry);
        Current = entry;
        Revision++;
        Events?.Invoke(new TrackerEvent.Started(entry, closed, cause));
    }

    public void Stop(DateTimeOffset? at = null, ChangeCause cause = ChangeCause.Local)
    {
        var closed = Close(at ?? DateTimeOffset.Now);
        if (closed is null) return;
        Revision++;
        Events?.Invoke(new TrackerEvent.Stopped(closed, cause));
    }

    public void Discard(ChangeCause cause = ChangeCause.Local)
    {
        var current = _current;
        if (current is null) return;
        Store.Delete(current.Id);
        Current = null;
        Revision++;
        Events?.Invoke(new TrackerEvent.Discarded(current, cause));
    }

    /// <summary>The earliest time the running task can be moved to, or null when idle.</summary>
    public DateTimeOffset? EarliestAdjustableStart
    {
        get
        {
            if (_current is not { } entry) return null;
            return StartAdjustment.EarliestStart(entry);
        }
    }

    /// <summary>
    /// Move the running task to a different start time, as planned by <see cref="StartAdjustment"/>.
    /// Other entries the move overlaps are trimmed or removed; nothing happens when the start stays the same.
    /// </summary>
    public void AdjustStart(DateTimeOffset newStart)
    {
        if (_current is not { } current) return;

        var result = StartAdjustment.Plan(newStart, current, Store.Entries, DateTimeOffset.Now);
        // When the plan leaves the start unchanged, nothing is written and no event is raised.
        if (result.Running.Start == current.Start) return;

        // Overlapped entries are trimmed or deleted before the running entry is saved with its new
        // start.
        foreach (var entry in result.Trimmed) Store.Upsert(entry);
        foreach (var entry in result.Removed) Store.Delete(entry.Id);

        Store.Upsert(result.Running);
        Current = result.Running;
        Revision++;
        Events?.Invoke(new TrackerEvent.StartAdjusted(result.Running, result.Trimmed, result.Removed));
    }

    /// <summary>Give the current task a renewed lease of attention without changing when it started.</summary>
    public void Confirm()
    {
        if (_current is not { } entry) return;
        // Like SetRemoteId and RefreshCurrentTask, this does not bump Revision or raise an event.
        var confirmed = entry with { LastConfirmedAt = DateTimeOffset.Now };
        Store.Upsert(confirmed);
        Current = confirmed;
    }

    /// <summary>Stop the running task at the time attention lapsed, then leave it stopped.</summary>
    public void StopAtLastConfirmation()
    {
        if (_current is not { } entry) return;
        // If the last confirmation came within MinimumEntry of the start, the entry is discarded
        // rather than saved.
        Stop(entry.LastConfirmedAt ?? entry.Start);
    }

    /// <summary>Record the provider id that owns the running task.</summary>
    public void SetRemoteId(string id)
    {
        if (_current is not { } entry) return;
        var owned = entry with { RemoteId = id };
        Store.Upsert(owned);
        Current = owned;
    }

    /// <summary>Adopt the running entry's task as the provider reports it, when it is the same task with
    /// different details.</summary>
    public void RefreshCurrentTask(TaskRef task)
    {
        if (_current is not { } entry || entry.Task.Id != task.Id || entry.Task.Equals(task)) return;
        var renamed = entry with { Task = task };
        Store.Upsert(renamed);
        Current = renamed;
    }

    /// <summary>Edit an existing entry (stats window). Updates the running entry too if they are the same one.</summary>
    public void Update(TimeEntry entry)
    {
        Store.Upsert(entry);
        // If the edit gave the running entry an end, tracking stops. Otherwise the edited copy
        // becomes Current.
        if (entry.Id == _current?.Id) Current = entry.IsRunning ? entry : null;
        Revision++;
    }

    public void Delete(TimeEntry entry)
    {
        Store.Delete(entry.Id);
        if (entry.Id == _current?.Id) Current = null;
        Revision++;
    }

    /// <summary>
    /// The most recently worked-on tasks, newest first, each shown once with its most recent report.
    /// Due dates are merged across all entries of a task and the earliest one stands.
    /// </summary>
    public IReadOnlyList<RecentWork> RecentWork(int limit = 20)
    {
        var order = new List<string>();
        var latest = new Dictionary<string, RecentWork>();
        var earliestDue = new Dictionary<string, DateTimeOffset>();

        var entries = Store.Entries;
        // Walks backwards through the store's order, so the last stored entries come first.
        for (var i = entries.Count - 1; i >= 0; i--)
        {
            var entry = entries[i];
            var id = entry.Task.Id;

            if (!latest.ContainsKey(id))
            {
                // Uses continue, not break: once the limit is reached, new tasks are skipped, but
                // older entries still feed due dates to tasks already listed.
                if (order.Count >= limit) continue;
                order.Add(id);
                // A running entry has no end, so it is shown as worked up to the last tick.
                latest[id] = new RecentWork(entry.Task, entry.End ?? _now);
            }
            if (entry.Task.DueDate is { } due)
                earliestDue[id] = earliestDue.TryGetValue(id, out var kept) && kept < due ? kept : due;
        }

        return order
            .Select(id => earliestDue.TryGetValue(id, out var due) ? latest[id] with { Task = latest[id].Task with { DueDate = due } } : latest[id])
            .ToList();
    }

    /// <summary>The distinct tasks most recently worked on, most recent first. Used for the tray's task list.</summary>
    public IReadOnlyList<TaskRef> RecentTasks(int limit = 6)
    {
        var seen = new HashSet<string>();
        var tasks = new List<TaskRef>();
        var entries = Store.Entries;
        // Stops as soon as the limit is reached. Unlike RecentWork, nothing is merged from older
        // entries.
        for (var i = entries.Count - 1; i >= 0 && tasks.Count < limit; i--)
        {
            if (seen.Add(entries[i].Task.Id)) tasks.Add(entries[i].Task);
        }
        return tasks;
    }

    /// <summary>Total tracked time today, including the in-progress entry.</summary>
    public TimeSpan TodayTotal()
    {
        var today = LocalCalendar.Current.DayInterval(_now);
        var total = TimeSpan.Zero;
        foreach (var entry in Store.EntriesOverlapping(today, _now))
            total += entry.TimeIn(today, _now);
        return total;
    }

    /// <summary>The most recently ended entry, or <c>null</c> when none ended - the running one alone has no end.</summary>
    public DateTimeOffset? LastActivityEnd =>
        Store.Entries.Where(e => e.End is not null).Max(e => e.End);

    /// <summary>
    /// Ends the running entry and returns it even when it was too short and got deleted, so Start
    /// and Stop still report it to observers.
    /// </summary>
    private TimeEntry? Close(DateTimeOffset at)
    {
        if (_current is not { } running) return null;

        // An end before the start is clamped to the start. The duration is then zero, so the entry
        // is deleted unless MinimumEntry is zero or less.
        var closed = running with { End = at > running.Start ? at : running.Start };
        // Cleared before the store write, so nothing sees this entry as running once it has an
        // end.
        Current = null;

        // For example, with the default of 10 seconds, an entry of 9 seconds is deleted and one of
        // 10 seconds is kept.
        if (closed.Duration() < MinimumEntry)
            Store.Delete(closed.Id);
        else
            Store.Upsert(closed);

        return closed;
    }
}
