using System.Globalization;

namespace Clocky10.Core;

/// <summary>
/// Formatos de duración comunes a CLI, menú y vistas. Las funciones trabajan en
/// segundos enteros para que cada superficie redondee igual.
/// </summary>
public static class DurationFormat
{
    /// <summary>H:mm; con seconds añade el grupo de segundos.</summary>
    public static string Clock(TimeSpan interval, bool seconds = false)
    {
        long total = TotalSeconds(interval);
        // Hours do not wrap at 24: 26 h 5 min 9 s gives "26:05:09".
        long h = total / 3600;
        long m = total % 3600 / 60;
        long s = total % 60;
        return seconds
            ? string.Create(CultureInfo.InvariantCulture, $"{h}:{m:00}:{s:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{h}:{m:00}");
    }

    /// <summary>
    /// Duración corta en lenguaje natural. Por debajo de un minuto cuenta segundos
    /// porque la resolución de abajo es el minuto y decir "0 min" engañaría al lector.
    /// </summary>
    public static string Short(TimeSpan interval)
    {
        long total = TotalSeconds(interval);
        long h = total / 3600;
        long m = total % 3600 / 60;
        // 3600 s gives "1 h", 3660 s gives "1 h 01 min", and 45 s gives "45 s".
        if (h > 0)
        {
            return m > 0
                ? string.Create(CultureInfo.InvariantCulture, $"{h} h {m:00} min")
                : $"{h} h";
        }
        return m > 0
            ? $"{m} min"
            : $"{total} s";
    }

    /// <summary>
    /// Porcentaje redondeado a entero; por debajo de 1% muestra "<1%" en vez de "0%".
    /// </summary>
    public static string Percent(double fraction)
    {
        var value = fraction * 100;
        // Only values strictly between 0 and 1 give "<1%", so zero shows "0%". Halves round away
        // from zero, so 0.125 gives "13%".
        if (value > 0 && value < 1) return "<1%";
        return $"{(long)Math.Round(value, MidpointRounding.AwayFromZero)}%";
    }

    /// <summary>Segundos truncados hacia cero; negativos o cero devuelven 0.</summary>
    private static long TotalSeconds(TimeSpan t)
    {
        // Zero and negative spans give 0, and fractions are cut, so 59.9 s counts as 59.
        if (t <= TimeSpan.Zero) return 0;
        return (long)t.TotalSeconds;
    }
}
