namespace Clocky10.Core;

/// <summary>
/// Calendario de día-laboral del usuario: convierte instantes UTC a «hora civil local» para
/// decidir si una ventana cae hoy / esta semana / este mes, y a qué día se le cargan las horas.
///
/// Importa porque la agrupación y el filtrado se hacen por FECHA LOCAL, no por UTC ni por
/// DateTimeOffset.Now seco: una captura hecha después de la medianoche local debe ver "hoy"
/// actualizado aunque UTC siga en el día anterior, y viceversa.
///
/// ToLocal devuelve Kind = Unspecified, no Local, para que no pueda mezclarse por accidente con
/// DateTime.Now. La política de interpretación de fronteras ambiguas/inválidas (DST) vive en un solo lugar.
/// </summary>
public sealed class LocalCalendar(
    TimeZoneInfo? timeZone = null,
    DayOfWeek? firstDayOfWeek = null,
    System.Globalization.CultureInfo? culture = null)
{
    /// <summary>Zona horaria del usuario; si no se indica, la local del SO.</summary>
    public TimeZoneInfo TimeZone { get; } = timeZone ?? TimeZoneInfo.Local;

    /// <summary>Primer día de la semana de la cultura local; la agrupación semanal usa esto en lugar de forzar lunes.</summary>
    public DayOfWeek FirstDayOfWeek { get; } = firstDayOfWeek ?? (culture ?? System.Globalization.CultureInfo.CurrentCulture).DateTimeFormat.FirstDayOfWeek;

    /// <summary>Cultura donde viven los nombres de meses/días del panel; el parámetro existe para tests.</summary>
    public System.Globalization.CultureInfo Culture { get; } = culture ?? System.Globalization.CultureInfo.CurrentCulture;

    /// <summary>
    /// Each access builds a new instance, which reads TimeZoneInfo.Local and CurrentCulture at that
    /// moment. A stored instance keeps the zone and culture it was built with.
    /// </summary>
    public static LocalCalendar Current => new();

    /// <summary>Instante UTC → hora civil local con Kind = Unspecified.</summary>
    public DateTime ToLocal(DateTimeOffset date)
        => DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(date, TimeZone).DateTime, DateTimeKind.Unspecified);

    /// <summary>
    /// Hora civil local → DateTimeOffset con el offset histórico (no actual). Política ante los 2
    /// casos no-1:1 del DST:
    /// - hueco (spring-forward, hora inexistente): se usa el offset vigente 6 horas antes, es decir,
    ///   el offset previo al cambio.
    /// - traslape (fall-back, hora ambigua): se elige el mayor de los offsets posibles, es decir, la
    ///   primera pasada, aún con el horario previo al cambio.
    /// </summary>
    public DateTimeOffset FromLocal(DateTime local)
    {
        // Forcing Unspecified makes the zone checks treat the value as wall-clock time in
        // TimeZone. It also keeps the DateTimeOffset constructor from rejecting an offset that
        // does not match a Utc or Local Kind.
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        TimeSpan offset;
        // Gap first: a nonexistent time has no offset of its own. Six hours back lands before the
        // jump, so 02:30 in a 02:00→03:00 gap gets the pre-change offset.
        if (TimeZone.IsInvalidTime(local))
            offset = TimeZone.GetUtcOffset(local.AddHours(-6));
        else if (TimeZone.IsAmbiguousTime(local))
            offset = TimeZone.GetAmbiguousTimeOffsets(local).Max();
        else
            offset = TimeZone.GetUtcOffset(local);
        // Ambiguous case: the larger offset is the earlier instant. With -04:00 and -05:00, 01:30
        // becomes 05:30Z rather than 06:30Z.
        return new DateTimeOffset(local, offset);
    }

    /// <summary>Atajo: Date(2026, 6, 6, 10, 30) → DateTimeOffset de esa hora civil.</summary>
    public DateTimeOffset Date(int year, int month, int day, int hour = 0, int minute = 0, int second = 0)
        => FromLocal(new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified));

    /// <summary>Mismo día local que `date`, a medianoche (00:00:00.000) con offset histórico del día.</summary>
    public DateTimeOffset StartOfDay(DateTimeOffset date) => FromLocal(ToLocal(date).Date);

    /// <summary>¿Mismo día local (no UTC)? Comparación de fecha-local completa.</summary>
    public bool IsSameDay(DateTimeOffset a, DateTimeOffset b) => ToLocal(a).Date == ToLocal(b).Date;

    /// <summary>¿Mismo año local? Para la gráfica anual.</summary>
    public bool IsSameYear(DateTimeOffset a, DateTimeOffset b) => ToLocal(a).Year == ToLocal(b).Year;

    /// <summary>Días calendario completos entre dos fechas locales; negativo si to es anterior.</summary>
    public int DaysBetween(DateTimeOffset from, DateTimeOffset to) => (ToLocal(to).Date - ToLocal(from).Date).Days;

    /// <summary>Mueve N días completos en hora civil local y reancla al offset del día destino.</summary>
    public DateTimeOffset AddDays(DateTimeOffset date, int days) => FromLocal(ToLocal(date).AddDays(days));

    /// <summary>Mueve N meses completos respetando reglas de cada mes (31 may → 30 jun). Mismo anclaje/offset.</summary>
    public DateTimeOffset AddMonths(DateTimeOffset date, int months) => FromLocal(ToLocal(date).AddMonths(months));

    /// <summary>Intervalo del día local de `date`: [00:00 del día, 00:00 del día siguiente), semi-abierto.</summary>
    public DateInterval DayInterval(DateTimeOffset date)
    {
        // The end is the next local midnight, not start + 24h, so DST days come out as 23 or 25
        // hours long.
        var anchor = ToLocal(date).Date;
        return new DateInterval(FromLocal(anchor), FromLocal(anchor.AddDays(1)));
    }

    /// <summary>Intervalo de la semana local que contiene `date`, empezando en el primer día configurado de la cultura.</summary>
    public DateInterval WeekInterval(DateTimeOffset date)
    {
        var localDate = ToLocal(date).Date;
        // The +7 keeps the dividend non-negative, because C# % keeps the sign. Sunday (0) with
        // Monday first (1) gives (0-1+7)%7 = 6, so the week starts six days back.
        var weekday = ((int)localDate.DayOfWeek - (int)FirstDayOfWeek + 7) % 7;
        var start = localDate.AddDays(-weekday);
        return new DateInterval(FromLocal(start), FromLocal(start.AddDays(7)));
    }

    /// <summary>Intervalo del mes local completo: día 1 a 00:00 → día 1 del mes siguiente a 00:00.</summary>
    public DateInterval MonthInterval(DateTimeOffset date)
    {
        var local = ToLocal(date);
        // Building day 1 from year and month drops the time of day and avoids AddMonths day
        // clamping.
        var start = new DateTime(local.Year, local.Month, 1, 0, 0, 0, DateTimeKind.Unspecified);
        return new DateInterval(FromLocal(start), FromLocal(start.AddMonths(1)));
    }
}
