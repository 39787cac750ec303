namespace Clocky10.Features.Reports;

using System;
using System.Collections.Generic;
using System.Windows.Media;
using Clocky10.Core;
using Clocky10.Support;
using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>Un elemento de la leyenda: color y nombre de un cliente de una barra del reporte.</summary>
public sealed record LegendItem(string Name, Brush Brush);

/// <summary>
/// Una fila de una entrada: la marca de origen, el nombre y la subtarea, el
/// intervalo y la duración actualizada cada segundo. Guarda la entrada para que
/// editar conserve su id, su posición y su estado de sincronización.
/// </summary>
public sealed partial class EntryItem : ObservableObject
{
    [ObservableProperty]
    private string durationText;

    public EntryItem(TimeEntry entry, ClientLevel level, DateTimeOffset now)
    {
        Entry = entry;
        var cultura = System.Globalization.CultureInfo.CurrentCulture;
        Name = entry.Task.Name;
        var cliente = entry.Task.Location.ClientName(level);
        var anotacion = entry.Note;
        // The " · " separator is added only when the note has text; a null or empty note leaves
        // just the client name.
        Subtitle = cliente + (anotacion is { Length: > 0 } ? " · " + anotacion : "");
        Brush = Design.BrushFor(entry.Task.Location.ClientKey(level), 1d);
        // An entry with no end is still running, so the range shows "ahora" instead of an end
        // time.
        RangeText =
            entry.Start.ToLocalTime().ToString("t", cultura) + " – " +
            (entry.End is { } fin ? fin.ToLocalTime().ToString("t", cultura) : "ahora");
        IsFromClickUp = entry.Origin == EntryOrigin.ClickUp;
        CanOpen = ClickUpLinks.CanOpen(entry.Task);
        // The backing field is set directly because no view is bound yet, so no change notice is
        // needed; later updates go through Tick.
        durationText = DurationFormat.Clock(entry.Duration(now), false);
    }

    public TimeEntry Entry { get; }
    public string Name { get; }
    public string Subtitle { get; }
    public Brush Brush { get; }
    public string RangeText { get; }
    public bool IsFromClickUp { get; }
    /// <summary>Si la entrada se puede abrir en ClickUp (la tarea o la subtarea elegidas).</summary>
    public bool CanOpen { get; }
    /// <summary>Si está corriendo.</summary>
    public bool IsRunning => Entry.IsRunning;

    /// <summary>
    /// Assigning the generated property raises PropertyChanged so the bound duration refreshes; the
    /// entry itself is not touched.
    /// </summary>
    public void Tick(DateTimeOffset now) => DurationText = DurationFormat.Clock(Entry.Duration(now), false);
}

/// <summary>Un día de la lista: su título, su total y sus entradas.</summary>
public sealed partial class DayGroup(string title, IReadOnlyList<EntryItem> entries) : ObservableObject
{
    public string Title { get; } = title;
    public IReadOnlyList<EntryItem> Entries { get; } = entries;
    /// <summary>
    /// Starts empty until the total is assigned.
    /// </summary>
    [ObservableProperty]
    private string totalText = "";
}

/// <summary>Los datos del gráfico de horas por día: los días del eje y el reparto por cliente.</summary>
public sealed record DayChartData(IReadOnlyList<DateTimeOffset> Days, IReadOnlyList<DayBucket> Buckets);

/// <summary>
/// Los actos que la vista de reportes pide a la ventana: editar una entrada, el
/// diálogo de "guardar como" y mostrar un error.
/// </summary>
public sealed record ReportsActions(
    Action<TimeEntry?> EditEntry,
    Func<string, string?> AskSavePath,
    Action<string> ShowError);
