namespace Clocky10.Core;

/// <summary>
/// Planificador PURO del reajuste de inicio. Sin efectos secundarios: recibe la entrada en curso
/// y las demás entradas, devuelve qué cambiar. El orquestador de efectos vive en la app.
/// </summary>
public static class StartAdjustment
{
    /// <summary>
    /// Inicio más temprano permitido: el inicio actual de la entrada o el comienzo del día local,
    /// lo que sea anterior.
    /// </summary>
    public static DateTimeOffset EarliestStart(TimeEntry running, DateTimeOffset? now = null, LocalCalendar? calendar = null)
    {
        var cal = calendar ?? LocalCalendar.Current;
        // The floor is local midnight of now's day, not of the entry's day. An entry started on an
        // earlier day keeps its own start as the floor.
        var today = cal.StartOfDay(now ?? DateTimeOffset.Now);
        return running.Start < today ? running.Start : today;
    }

    /// <summary>Resultado puro del planificador: entrada en curso + timers recortados + removidos.</summary>
    public sealed record Result(
        TimeEntry Running,
        IReadOnlyList<TimeEntry> Trimmed,
        IReadOnlyList<TimeEntry> Removed);

    /// <summary>
    /// Planifica el reajuste de inicio: acota el nuevo inicio a [earliest, now], marca la entrada como
    /// editada y recorta o elimina los timers terminados que se solapan con el nuevo inicio.
    /// </summary>
    public static Result Plan(DateTimeOffset newStart, TimeEntry running, IEnumerable<TimeEntry> entries, DateTimeOffset? now = null, LocalCalendar? calendar = null)
    {
        // Now is read once so the floor and the future clamp use the same instant.
        var nowEff = now ?? DateTimeOffset.Now;
        var earliest = EarliestStart(running, nowEff, calendar);
        var effective = newStart < nowEff ? newStart : nowEff;   // futuro → ahora
        // The earliest value is never after now, so the range is never empty and start always ends
        // up inside [earliest, now].
        var start = effective > earliest ? effective : earliest;  // acotado a [earliest, now]

        // LastConfirmedAt is raised to start when it falls before it. A null value stays null and
        // a later value is kept.
        var updated = running with
        {
            Start = start,
            StartEdited = true,
            LastConfirmedAt = (running.LastConfirmedAt is { } confirmed && confirmed < start) ? start : running.LastConfirmedAt
        };

        var trimmed = new List<TimeEntry>();
        var removed = new List<TimeEntry>();
        foreach (var timer in entries)
        {
            // A copy of the running entry inside entries is skipped, so it is not trimmed against
            // itself.
            if (timer.Id == running.Id) continue;
            if (timer.End is not { } end) continue;       // sin fin (en curso): no se tocan
            if (end <= start) continue;                    // terminan antes o en el límite: no cruzan
            // With start at 10:00: a 9:00–10:30 timer is trimmed to 9:00–10:00, a 10:00–10:15
            // timer is removed, and an 8:00–10:00 timer is left alone.
            if (timer.Start >= start) { removed.Add(timer); continue; }  // comienzan en o después del límite: se eliminan
            trimmed.Add(timer with { End = start });       // cruzan el límite: recorte
        }
        return new Result(updated, trimmed, removed);
    }
}
