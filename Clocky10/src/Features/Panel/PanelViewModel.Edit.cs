/*
 * Builds the editor for the running entry's start time and the header commands that act on that
 * entry. The draft start is edited through a typed HH:mm string, minute buttons or arrow nudges,
 * and every route passes through Clamp into DraftRange, which is fixed by the _editorNow snapshot
 * taken when the editor opens. _suppressDraftText keeps the start and the text from re-triggering
 * each other. Each start change recomputes the warnings about trimmed or removed entries, and
 * SaveStart hands the final start to the tracker.
 */
using Clocky10.Core;
using CommunityToolkit.Mvvm.Input;
using System.Globalization;

namespace Clocky10.Features.Panel;

public sealed partial class PanelViewModel
{
    // MARK: - Editor de inicio

    public void WriteDraftText()
    {
        // Setting DraftText raises OnDraftTextChanged, and the flag makes that handler return, so
        // the formatted text is not parsed back into DraftStart.
        _suppressDraftText = true;
        try
        {
            DraftText = DraftStart.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
        }
        finally
        {
            _suppressDraftText = false;
        }
    }

    partial void OnDraftStartChanged(DateTimeOffset value)
    {
        if (!_suppressDraftText) WriteDraftText();
        UpdateImpact();
    }

    /// <summary>
    /// Runs on every keystroke, and text that does not parse leaves DraftStart unchanged. A valid
    /// time is placed on the draft's current local day, so typing "08:15" while the draft is the
    /// 3rd at 09:00 gives the 3rd at 08:15, clamped to the range.
    /// </summary>
    partial void OnDraftTextChanged(string value)
    {
        if (_suppressDraftText || !TryParseTime(value, out var time)) return;
        var day = DraftStart.ToLocalTime().Date;
        var start = Clamp(LocalCalendar.Current.FromLocal(day + time));
        if (start == DraftStart) return;
        // The flag stops OnDraftStartChanged from rewriting the field while the user is still
        // typing, but UpdateImpact still runs.
        _suppressDraftText = true;
        try
        {
            DraftStart = start;
        }
        finally
        {
            _suppressDraftText = false;
        }
    }

    /// <summary>Rango aceptable para el inicio de la tarea en marcha: le sigue a la tarea
    /// anterior y no llega hasta el instante de ahora.</summary>
    private (DateTimeOffset Min, DateTimeOffset Max) DraftRange
    {
        get
        {
            // Max is the frozen editor instant, not the live clock, so the range does not shift
            // while the editor is open.
            var max = _editorNow;
            // Without an adjustable limit from the tracker, the earliest start is 24 hours before
            // max.
            var earliest = _tracker.EarliestAdjustableStart ?? max.AddHours(-24);
            // Min keeps Min <= Max even when the earliest adjustable start lies after the
            // snapshot, in which case the range is that single instant.
            return (Min(earliest, max), max);

            static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;
        }
    }

    private DateTimeOffset Clamp(DateTimeOffset d)
    {
        var (min, max) = DraftRange;
        // Example: with a range of 08:00 to 10:30, 07:40 becomes 08:00, 11:00 becomes 10:30 and
        // 09:15 is kept.
        return d < min ? min : (d > max ? max : d);
    }

    private void UpdateImpact()
    {
        // A draft at or after the snapshot shows zero duration instead of a negative one.
        DraftDurationText = DurationFormat.Short(_editorNow > DraftStart ? _editorNow - DraftStart : TimeSpan.Zero);

        if (_tracker.Current is not { } running)
        {
            TrimWarning = null;
            RemoveWarning = null;
            return;
        }

        // With nothing running there is nothing to adjust, so both warnings are cleared above.
        // Otherwise the plan is computed against the stored entries at the snapshot instant.
        var plan = StartAdjustment.Plan(DraftStart, running, _tracker.Store.Entries, _editorNow);

        // Only the last trimmed entry is named, and its new end is the draft start.
        TrimWarning = plan.Trimmed.Count > 0
            ? $"«{plan.Trimmed[^1].Task.Name}» terminará a las {DraftStart.ToLocalTime().ToString("t", CultureInfo.CurrentCulture)}."
            : null;

        if (plan.Removed.Count == 0)
        {
            RemoveWarning = null;
        }
        else
        {
            // The summed duration covers every entry the plan would remove. The message names the
            // task for a single entry and gives a count for several.
            var total = plan.Removed.Aggregate(TimeSpan.Zero, (acc, e) => acc + e.Duration());
            RemoveWarning = plan.Removed.Count == 1
                ? $"Se quitará «{plan.Removed[0].Task.Name}» ({DurationFormat.Short(total)}), que queda dentro."
                : $"Se quitarán {plan.Removed.Count} registros ({DurationFormat.Short(total)}) que quedan dentro.";
        }
    }

    /// <summary>Acepta «09:47», «0947», «9:47», «9h47».</summary>
    private static bool TryParseTime(string text, out TimeSpan time)
    {
        time = default;
        // digits collects every digit in the text, and parts splits on ':', '.', 'h' and spaces,
        // so "9h47" and "9.47" both yield two parts.
        var digits = new string(text.Where(char.IsDigit).ToArray());
        var parts = text.Split([':', '.', 'h', ' '], StringSplitOptions.RemoveEmptyEntries);

        int h, m;
        // The separated form takes two integer parts. "9:47" gives h=9, m=47, and a negative part
        // such as "-9:47" is rejected by the range check.
        if (parts.Length == 2 && int.TryParse(parts[0], out h) && int.TryParse(parts[1], out m)) { }
        else if ((digits.Length == 3 || digits.Length == 4) && digits.Length == text.Trim().Length)
        {
            h = int.Parse(digits[..^2], CultureInfo.InvariantCulture);
            m = int.Parse(digits[^2..], CultureInfo.InvariantCulture);
        }
        else return false;

        if (h is < 0 or > 23 || m is < 0 or > 59) return false;
        time = new TimeSpan(h, m, 0);
        return true;
    }

    [RelayCommand]
    private void EditStart()
    {
        if (_tracker.Current is not { } current) return;
        // The instant is snapshotted once per editing session, so the range, the duration text and
        // the plan all use the same "now".
        _editorNow = DateTimeOffset.Now;
        // The generated setter only notifies when the value changes, so the text and impact are
        // written explicitly below in case DraftStart already held this value.
        DraftStart = Clamp(current.Start);
        WriteDraftText();
        UpdateImpact();
        HeaderMode = HeaderMode.EditStart;
    }

    [RelayCommand]
    private void SubtractMinutes(string minutes)
    {
        // The parameter comes from the view as a string, and any value that is not an integer is
        // ignored. For example, "15" moves the draft 15 minutes earlier, then clamps it.
        if (int.TryParse(minutes, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m))
            DraftStart = Clamp(DraftStart.AddMinutes(-m));
    }

    /// <summary>Flechas arriba/abajo del campo HH:mm.</summary>
    public void NudgeDraft(int minutes) => DraftStart = Clamp(DraftStart.AddMinutes(minutes));

    [RelayCommand]
    private void SaveStart()
    {
        _tracker.AdjustStart(DraftStart);
        HeaderMode = HeaderMode.Normal;
    }

    [RelayCommand]
    private void CancelHeader() => HeaderMode = HeaderMode.Normal;

    /// <summary>
    /// DiscardQuestion is raised before the mode switch so the question shows the current elapsed
    /// time.
    /// </summary>
    [RelayCommand] private void AskDiscard() { OnPropertyChanged(nameof(DiscardQuestion)); HeaderMode = HeaderMode.ConfirmDiscard; }

    [RelayCommand]
    private void ConfirmDiscard()
    {
        // The header returns to normal before the discard is delegated to the panel actions.
        HeaderMode = HeaderMode.Normal;
        _actions.DiscardCurrent();
    }

    [RelayCommand] private void Stop() => _tracker.Stop();
    [RelayCommand] private void Complete() => _actions.CompleteCurrent();

    [RelayCommand]
    private void OpenCurrent()
    {
        if (_tracker.Current is { } e) _actions.OpenTask(e.Task);
    }
}
