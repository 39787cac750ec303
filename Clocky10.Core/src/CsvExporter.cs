using System.Globalization;

namespace Clocky10.Core;

/// <summary>
/// Exporta las anotaciones visibles a CSV para abrirlo en hojas de cálculo. Punto y coma
/// como separador (Excel en español espera ese, no la coma). La duración va en dos
/// columnas: la horaria con formato es la que se lee, la decimal con coma la que se suma.
/// Fecha e inicio en hora local.
/// </summary>
public static class CsvExporter
{
    /// <summary>Cabecera de las columnas exportadas.</summary>
    public const string Header =
        "Fecha;Inicio;Fin;Duración;Horas;Cliente;Espacio;Carpeta;Lista;Tarea;ID tarea;Origen;Nota";

    /// <summary>
    /// Genera el CSV con una línea por anotación, ordenadas por inicio.
    /// </summary>
    public static string Csv(IEnumerable<TimeEntry> entries, ClientLevel level,
        DateTimeOffset? now = null, TimeZoneInfo? timeZone = null)
    {
        // All rows share one reference instant, so running entries are measured against the same
        // moment.
        var reference = now ?? DateTimeOffset.Now;
        var tz = timeZone ?? TimeZoneInfo.Local;
        var inv = CultureInfo.InvariantCulture;

        // Times are converted to `tz` before formatting. An entry that crosses midnight is dated
        // by its start.
        string Date(DateTimeOffset x) => TimeZoneInfo.ConvertTime(x, tz).ToString("yyyy-MM-dd", inv);
        string Time(DateTimeOffset x) => TimeZoneInfo.ConvertTime(x, tz).ToString("HH:mm:ss", inv);

        var lines = new List<string> { Header };
        foreach (var entry in entries.OrderBy(e => e.Start))
        {
            var span = entry.Duration(reference);
            // Formatted invariantly and then '.' is swapped for ',', so the output ignores the
            // current culture. 1 h 30 min gives "1,50".
            var hours = (span.TotalSeconds / 3600.0).ToString("F2", inv).Replace('.', ',');
            var loc = entry.Task.Location;
            string[] fields =
            {
                Date(entry.Start),
                Time(entry.Start),
                entry.End != null ? Time(entry.End.Value) : "",
                DurationFormat.Clock(span, seconds: true),
                hours,
                loc.ClientName(level),
                loc.SpaceName ?? "",
                loc.FolderName ?? "",
                loc.ListName ?? "",
                entry.Task.Name,
                entry.Task.Id,
                entry.Origin.RawValue(),
                entry.Note ?? "",
            };
            // Cada celda se escapa por separado para que la unión no meta las comillas en la línea entera.
            lines.Add(string.Join(";", fields.Select(Escape)));
        }
        // Lines are joined with "\n" and the file ends with a newline. No entries still yields the
        // header line.
        return string.Join("\n", lines) + "\n";
    }

    /// <summary>
    /// Una celda con CSV: solo lleva comillas cuando hace falta (separador, comillas o
    /// salto de línea dentro del texto) y las comillas interiores se doblan, que es el
    /// convenio de Excel y de los CSV RFC 4180.
    /// </summary>
    public static string Escape(string s)
    {
        // Only ';', '"' and '\n' cause quoting. Commas and a lone '\r' pass through unquoted.
        if (!s.Contains(';') && !s.Contains('"') && !s.Contains('\n')) return s;
        // a"b becomes "a""b".
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
