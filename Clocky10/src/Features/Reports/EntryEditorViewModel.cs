/*
 * Backs a modal editor that creates a time entry when given null or edits an existing one,
 * splitting each instant into a local date and an HH:mm text. Each edit to those fields recomputes
 * Start and End through Combine. Those values feed DurationText, ValidationMessage and the CanSave
 * gate of SaveCommand. Save and Delete hand the result to the tracker, then raise CloseRequested
 * so the hosting window can close. A running entry has no end, so its end fields are ignored and
 * its duration is measured against the current time.
 */
using System.Globalization;
using Clocky10.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Clocky10.Features.Reports;

/// <summary>
/// Estado del editor modal de registros: crear (<c>entry = null</c>)
/// o editar un registro. Fecha + <c>HH:mm</c> separados; el fin es el instante original
/// si no se cambió (la corrección no debe alterar registros intactos).
/// </summary>
public sealed partial class EntryEditorViewModel : ObservableObject
{
    private readonly AppEnvironment _env;
    private readonly TimeEntry? _entry;
    private readonly LocalCalendar _cal = LocalCalendar.Current;

    public EntryEditorViewModel(AppEnvironment env, TimeEntry? entry)
    {
        _env = env;
        _entry = entry;
        var level = env.Settings.ClientLevel;
        // RecentTasks(20) comes first, then each repository task whose Id is not already present
        // is appended, so recent tasks lead the list without duplicates.
        var available = env.Tracker.RecentTasks(20).ToList();
        foreach (var t in env.Repo.Tasks)
            if (available.All(x => x.Id != t.Id)) available.Add(t);
        // The edited entry's own task is inserted at the top when missing, so the existing entry's
        // task stays selectable and CanSave can pass.
        if (entry is not null && available.All(x => x.Id != entry.Task.Id)) available.Insert(0, entry.Task);
        Tasks = available.Select(t => new TaskChoice(t.Id, $"{t.Name} — {t.Location.ClientName(level)}", t)).ToList();

        var now = DateTimeOffset.Now;
        // A new entry defaults to the last hour: opened at 10:15 it shows 09:15 to 10:15.
        var start = entry?.Start ?? now.AddHours(-1);
        var end = entry?.End ?? now;
        // Assigning the backing fields directly fires no change notifications during construction;
        // with no tasks at all, TaskId stays null and Save is disabled.
        _taskId = entry?.Task.Id ?? Tasks.FirstOrDefault()?.Id;
        var localStart = _cal.ToLocal(start);
        var localEnd = _cal.ToLocal(end);
        _startDate = localStart.Date;
        // The invariant culture gives two-digit 24-hour text that TryParseTime reads back
        // unchanged.
        _startTime = localStart.ToString("HH:mm", CultureInfo.InvariantCulture);
        _endDate = localEnd.Date;
        _endTime = localEnd.ToString("HH:mm", CultureInfo.InvariantCulture);
        if (entry is not null)
        {
            IsRunning = entry.IsRunning;
            // A null note is shown as empty text; Save turns blank text back into null.
            _note = entry.Note ?? "";
        }
    }

    /// <summary>Se dispara al guardar o borrar (la ventana se cierra).</summary>
    public event Action? CloseRequested;

    public bool IsNew => _entry is null;
    public bool IsExisting => _entry is not null;
    public string Title => IsNew ? "Añadir registro" : "Editar registro";
    public IReadOnlyList<TaskChoice> Tasks { get; }
    public bool IsRunning { get; }
    /// <summary>
    /// IsRunning has no setter, so HasEnd is fixed for the editor's lifetime.
    /// </summary>
    public bool HasEnd => !IsRunning;

    /// <summary>
    /// Changing the task only re-evaluates SaveCommand, while the date and time fields also refresh
    /// the duration and validation text.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string? _taskId;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(DurationText), nameof(ValidationMessage))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))] private DateTime? _startDate;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(DurationText), nameof(ValidationMessage))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string _startTime = "";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(DurationText), nameof(ValidationMessage))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))] private DateTime? _endDate;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(DurationText), nameof(ValidationMessage))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string _endTime = "";
    [ObservableProperty] private string _note = "";

    private DateTimeOffset? Start => Combine(StartDate, StartTime, _entry?.Start);
    /// <summary>
    /// A running entry has no end instant, whatever the end fields hold.
    /// </summary>
    private DateTimeOffset? End => IsRunning ? null : Combine(EndDate, EndTime, _entry?.End);

    public string DurationText
    {
        get
        {
            if (Start is not { } s) return "—";
            // For a running entry the shown duration uses the clock, but it is recomputed only
            // when a start or end field changes.
            var e = IsRunning ? DateTimeOffset.Now : End;
            return e is null ? "—" : DurationFormat.Short(e.Value - s);
        }
    }

    public string? ValidationMessage
    {
        get
        {
            if (Start is null) return "La hora de inicio no es válida (usa HH:mm).";
            if (IsRunning) return null;
            if (End is not { } e) return "La hora de fin no es válida (usa HH:mm).";
            // Equal start and end are rejected too, so a saved finished entry has positive length.
            return e <= Start ? "El fin debe ser posterior al inicio." : null;
        }
    }

    /// <summary>
    /// TaskId must match a listed choice, not just be non-null, and the times must validate.
    /// </summary>
    private bool CanSave => TaskId is not null && Tasks.Any(t => t.Id == TaskId)
        && ValidationMessage is null;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        // Rechecked because Execute can be called directly, bypassing CanExecute.
        if (!CanSave) return;
        var choice = Tasks.FirstOrDefault(t => t.Id == TaskId);
        if (choice is null || Start is not { } start) return;

        // Whitespace-only notes are stored as null, but a non-blank note is kept untrimmed.
        var note = Note.Trim().Length == 0 ? null : Note;
        if (_entry is null)
        {
            _env.Tracker.Update(new TimeEntry
            {
                Task = choice.Task,
                Start = start,
                End = End,
                Origin = EntryOrigin.Manual,
                Note = note,
            });
        }
        else
        {
            // The with expression keeps the entry's other properties, such as its origin, and
            // replaces only task, times and note.
            _env.Tracker.Update(_entry with
            {
                Task = choice.Task,
                Start = start,
                End = IsRunning ? null : End,
                Note = note,
            });
        }

        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void Delete()
    {
        // For a new entry there is nothing stored, so Delete just closes.
        if (_entry is not null) _env.Tracker.Delete(_entry);
        CloseRequested?.Invoke();
    }

    private DateTimeOffset? Combine(DateTime? date, string time, DateTimeOffset? original)
    {
        if (date is not { } d || !TryParseTime(time, out var t)) return null;
        // d.Date drops any time part the date value carried.
        var when = d.Date + t;
        // Si no se tocó la fecha/hora del registro original, conserva su instante exacto.
        if (original is { } orig)
        {
            var l = _cal.ToLocal(orig);
            // Compares at minute precision: an original 09:15:42 shows as 09:15, and if 09:15 is
            // left as is, the exact original instant with its seconds is returned instead of
            // 09:15:00.
            if (new DateTime(l.Year, l.Month, l.Day, l.Hour, l.Minute, 0) == when) return orig;
        }
        return _cal.FromLocal(when);
    }

    /// <summary>Acepta HH:mm, H:mm o el atajo "940" → 9:40.</summary>
    internal static bool TryParseTime(string? text, out TimeSpan time)
    {
        time = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var s = text.Trim();
        // Splitting on ':', '.', 'h' or space accepts forms such as 9:40, 9.40, 9h40 or 9 40.
        var parts = s.Split(new[] { ':', '.', 'h', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        int h, m;
        if (parts.Length == 2 && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out h)
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out m)) { }
        else if (s.Length is 3 or 4 && s.All(char.IsAsciiDigit))
        {
            // Three or four bare digits take the last two as minutes: 940 gives 9 and 40, 1205
            // gives 12 and 05.
            h = int.Parse(s[..^2], CultureInfo.InvariantCulture);
            m = int.Parse(s[^2..], CultureInfo.InvariantCulture);
        }
        else if (parts.Length == 1 && s.Length <= 2 && int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out h))
            m = 0;
        else return false;
        // Out-of-range values fail instead of wrapping, so 2460 or 975 is rejected; a lone one- or
        // two-digit hour such as 9 becomes 09:00.
        if (h < 0 || h > 23 || m < 0 || m > 59) return false;
        time = new TimeSpan(h, m, 0);
        return true;
    }
}
