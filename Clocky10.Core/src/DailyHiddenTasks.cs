/*
 * Keeps one entry per task id, recording the start of the local day on which it was hidden. Every
 * read compares that day with the current day through LocalCalendar. Entries from earlier days are
 * therefore ignored by reads but stay stored until Prune, Unhide or UnhideAll removes them. The
 * time and calendar default to now and LocalCalendar.Current, and callers can pass their own.
 */
using System.Text.Json.Serialization;

namespace Clocky10.Core;

/// <summary>
/// Tareas que ocultaste "por hoy"; al cambiar de día vuelven a mostrarse.
/// </summary>
public sealed class DailyHiddenTasks
{
    /// <summary>
    /// JsonInclude lets the deserializer use the private setter. The setter copies the incoming map
    /// into a new mutable dictionary.
    /// </summary>
    [JsonPropertyName("entries")]
    [JsonInclude]
    public IReadOnlyDictionary<string, Entry> Entries
    {
        get => _entries;
        private set => _entries = new Dictionary<string, Entry>(value);
    }
    private Dictionary<string, Entry> _entries = new();

    public sealed record Entry
    {
        [JsonPropertyName("day")]     public required DateTimeOffset Day { get; init; }
        [JsonPropertyName("task")]    public required TaskRef Task { get; init; }
        [JsonPropertyName("hiddenAt")] public required DateTimeOffset HiddenAt { get; init; }
    }

    /// <summary>
    /// A stale entry from an earlier day reports false but is not removed here.
    /// </summary>
    public bool IsHidden(string taskId, DateTimeOffset? now = null, LocalCalendar? calendar = null)
        => _entries.TryGetValue(taskId, out var e) && (calendar ?? LocalCalendar.Current).IsSameDay(e.Day, now ?? DateTimeOffset.Now);

    public void Hide(TaskRef task, DateTimeOffset? now = null, LocalCalendar? calendar = null)
    {
        var at = now ?? DateTimeOffset.Now;
        // Keyed by task.Id, so hiding the same task again replaces its entry and refreshes
        // HiddenAt.
        _entries[task.Id] = new Entry
        {
            Day = (calendar ?? LocalCalendar.Current).StartOfDay(at),
            Task = task,
            HiddenAt = at,
        };
    }

    public void Unhide(string taskId) => _entries.Remove(taskId);

    public void UnhideAll() => _entries.Clear();

    public IReadOnlySet<string> HiddenIds(DateTimeOffset? now = null, LocalCalendar? calendar = null)
    {
        var at = now ?? DateTimeOffset.Now;
        var cal = calendar ?? LocalCalendar.Current;
        return _entries.Where(kv => cal.IsSameDay(kv.Value.Day, at))
                       .Select(kv => kv.Key)
                       .ToHashSet();
    }

    public IReadOnlyList<TaskRef> HiddenTasks(DateTimeOffset? now = null, LocalCalendar? calendar = null)
    {
        var at = now ?? DateTimeOffset.Now;
        var cal = calendar ?? LocalCalendar.Current;
        // Most recently hidden first.
        return _entries.Values
            .Where(e => cal.IsSameDay(e.Day, at))
            .OrderByDescending(e => e.HiddenAt)
            .Select(e => e.Task)
            .ToList();
    }

    /// <summary>Drops entries from a day that has already ended.</summary>
    public bool Prune(DateTimeOffset? now = null, LocalCalendar? calendar = null)
    {
        var at = now ?? DateTimeOffset.Now;
        var cal = calendar ?? LocalCalendar.Current;
        var before = _entries.Count;
        // Rebuilds the dictionary with only today's entries; comparing counts tells the caller
        // whether anything was dropped.
        _entries = _entries
            .Where(kv => cal.IsSameDay(kv.Value.Day, at))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        return _entries.Count != before;
    }
}
