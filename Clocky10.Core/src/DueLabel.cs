using System.Globalization;

namespace Clocky10.Core;

/// <summary>Cuán cerca está la fecha límite. Rest: tarea sin fecha.</summary>
public enum DueUrgency { Overdue, Today, Tomorrow, ThisWeek, Later, Rest }

public sealed record DueLabel(string Text, DueUrgency Urgency)
{
    /// <summary>null when there's no date at all.</summary>
    public static DueLabel? Make(TaskRef task, DateTimeOffset? now = null, LocalCalendar? calendar = null)
    {
        if (task.DueDate is not { } dueRaw) return null;

        var cal = calendar ?? LocalCalendar.Current;
        var n = now ?? DateTimeOffset.Now;
        var hasTime = task.DueHasTime == true;

        // Counts local calendar days, not 24-hour spans.
        var diff = cal.DaysBetween(n, dueRaw);
        var d = cal.ToLocal(dueRaw);
        var culture = cal.Culture;

        // A timed due date earlier today is already overdue. A date-only due today stays "Hoy"
        // until the day ends.
        if (diff < 0 || (hasTime && dueRaw < n))
            return new DueLabel("Vencida", DueUrgency.Overdue);

        switch (diff)
        {
            // For example, a due time of 9:05 today gives "Hoy 9:05".
            case 0: return new DueLabel(hasTime ? $"Hoy {d.ToString("H:mm", culture)}" : "Hoy", DueUrgency.Today);
            case 1: return new DueLabel("Mañana", DueUrgency.Tomorrow);
            case >= 2 and <= 6:
            {
                // CA devuelve "dj." con el punto; en castellano va sin punto.
                var weekday = culture.DateTimeFormat.GetAbbreviatedDayName(d.DayOfWeek);
                return new DueLabel(Capitalize($"{weekday} {d.Day}".Replace(".", ""), culture), DueUrgency.ThisWeek);
            }
            default:
            {
                var month = culture.DateTimeFormat.GetAbbreviatedMonthName(d.Month);
                // Dates in another year get a two-digit year suffix.
                return new DueLabel((cal.IsSameYear(dueRaw, n)
                    ? $"{d.Day} {month}"
                    : $"{d.Day} {month} {d.ToString("yy", culture)}").Replace(".", ""), DueUrgency.Later);
            }
        }
    }

    /// <summary>
    /// Mayúscula inicial en cada palabra y el resto en minúscula.
    /// </summary>
    private static string Capitalize(string s, CultureInfo culture)
        => string.Join(' ', s.Split(' ').Select(w =>
            w.Length == 0 ? w : char.ToUpper(w[0], culture) + w[1..].ToLower(culture)));
}
