/*
 * Keeps today's hidden-task set in a JSON file and raises change notifications for the properties
 * derived from it. Each change saves the whole state, and starting a tracked task unhides that
 * task.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Clocky10.Core;

namespace Clocky10.Services;

/// <summary>Observable wrapper around the per-day <see cref="DailyHiddenTasks"/>. Owns the file
/// and prunes stale entries.</summary>
public sealed class HiddenTasksService : ObservableObject
{
    private readonly JsonFile<DailyHiddenTasks> _file;
    private readonly DailyHiddenTasks _state;

    public HiddenTasksService(TimeTracker tracker, string? directory = null)
    {
        _file = new JsonFile<DailyHiddenTasks>(Path.Combine(directory ?? AppPaths.SupportDirectory, "hidden-today.json"));
        _state = _file.Load() ?? new DailyHiddenTasks();
        // Stale entries are dropped on load, and the file is rewritten only when Prune reports a
        // change.
        if (_state.Prune()) _file.Save(_state);

        tracker.Events += evt => { if (evt is TrackerEvent.Started started) Unhide(started.Entry.Task.Id); };
    }

    public IReadOnlySet<string> HiddenIds => _state.HiddenIds();
    public IReadOnlyList<TaskRef> HiddenTasks => _state.HiddenTasks();
    public int Count => HiddenIds.Count;
    public bool IsHidden(string id) => _state.IsHidden(id);

    public void Hide(TaskRef task) { _state.Hide(task); Changed(); }
    /// <summary>
    /// Unknown ids return early, so no save or notifications occur.
    /// </summary>
    public void Unhide(string id) { if (!_state.Entries.ContainsKey(id)) return; _state.Unhide(id); Changed(); }
    public void UnhideAll() { _state.UnhideAll(); Changed(); }

    private void Changed()
    {
        _file.Save(_state);
        // Count is derived from HiddenIds, so all three properties are raised after each save.
        OnPropertyChanged(nameof(HiddenIds));
        OnPropertyChanged(nameof(HiddenTasks));
        OnPropertyChanged(nameof(Count));
    }
}
