using System.Globalization;

namespace Clocky10.Core.Tests;

/// <summary>Fixed zone, culture and builders shared by the tests, so nothing depends on this machine.</summary>
internal static class Fx
{
    public static readonly TimeZoneInfo Madrid = TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid");
    public static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");
    public static readonly LocalCalendar Cal = new(Madrid, DayOfWeek.Monday, Es);

    /// <summary>Madrid wall-clock time ("yyyy-MM-dd" or "yyyy-MM-dd HH:mm"), offset taken from the BCL, not the core.</summary>
    public static DateTimeOffset L(string local)
    {
        var t = DateTime.ParseExact(local, ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd"],
            CultureInfo.InvariantCulture, DateTimeStyles.None);
        return new DateTimeOffset(t, Madrid.GetUtcOffset(t));
    }

    public static TaskRef Task(string id, string? name = null, TaskLocation? at = null) =>
        new() { Id = id, Name = name ?? id, Source = TaskSource.ClickUp, Location = at ?? TaskLocation.None };

    public static TimeEntry Entry(TaskRef task, string start, string? end = null,
        EntryOrigin origin = EntryOrigin.Manual, string? note = null) =>
        new() { Task = task, Start = L(start), End = end is null ? null : L(end), Origin = origin, Note = note };

    public static TaskLocation Folder(string id, string name) => new()
    {
        SpaceId = "s1", SpaceName = "Ops", FolderId = id, FolderName = name, ListId = "l-" + id, ListName = "Web",
    };
}

/// <summary>In-memory store for the extension queries.</summary>
internal sealed class MemoryStore(params TimeEntry[] entries) : IEntryStore
{
    public IReadOnlyList<TimeEntry> Entries => entries;
    public void Upsert(TimeEntry entry) => throw new NotSupportedException();
    public void Delete(Guid id) => throw new NotSupportedException();
}
