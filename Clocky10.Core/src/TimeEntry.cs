using System.Text.Json.Serialization;

namespace Clocky10.Core;

/// <summary>De dónde sale una anotación.</summary>
public enum EntryOrigin { Manual, MenuBar, ClickUp, Reminder, Hotkey }

/// <summary>Valor en bruto del origen de una anotación.</summary>
public static class EntryOriginExtensions
{
    /// <summary>
    /// Any value without its own case maps to "manual". These strings fill the CSV Origen column,
    /// so changing them changes exported files.
    /// </summary>
    public static string RawValue(this EntryOrigin origin) => origin switch
    {
        EntryOrigin.MenuBar => "menuBar",
        EntryOrigin.ClickUp => "clickup",
        EntryOrigin.Reminder => "reminder",
        EntryOrigin.Hotkey => "hotkey",
        _ => "manual",
    };
}

/// <summary>
/// Un intervalo de tiempo sobre una tarea. "Duración" no se guarda ni se sincroniza:
/// se calcula a partir de start y end (end == null significa contando ahora mismo).
/// </summary>
public sealed record TimeEntry
{
    /// <summary>
    /// With an init default, a stored entry that has no "id" gets a new Guid every time it is read.
    /// </summary>
    [JsonPropertyName("id")]
    public Guid Id { get; init; } = Guid.NewGuid();

    // La tarea se guarda entera: así el tiempo sobrevive a que se oculte de la lista
    // y el informe es fiel.
    [JsonPropertyName("task")]
    public required TaskRef Task { get; init; }

    [JsonPropertyName("start")]
    public required DateTimeOffset Start { get; init; }

    /// <summary>null mientras se cuenta.</summary>
    [JsonPropertyName("end")]
    public DateTimeOffset? End { get; init; }

    [JsonPropertyName("origin")]
    public required EntryOrigin Origin { get; init; }

    /// <summary>Id del time entry en ClickUp, cuando el tiempo se ha firmado o se ha importado de allí.</summary>
    [JsonPropertyName("remoteId")]
    public string? RemoteId { get; init; }

    /// <summary>Descripción libre. Qué se ha hecho de verdad no suele ser el nombre de la tarea.</summary>
    [JsonPropertyName("note")]
    public string? Note { get; init; }

    /// <summary>Último momento en que se comprobó que sigue en ClickUp. Sin valor, nunca se ha confirmado.</summary>
    [JsonPropertyName("lastConfirmedAt")]
    public DateTimeOffset? LastConfirmedAt { get; init; }

    /// <summary>Si el inicio se ha editado desde que se midió.</summary>
    [JsonPropertyName("startEdited")]
    public bool? StartEdited { get; init; }

    [JsonIgnore]
    public bool IsRunning => this.End == null;

    /// <summary>Duración ya transcurrida. now inyectable para tests.</summary>
    public TimeSpan Duration(DateTimeOffset? now = null)
    {
        // A finished entry ignores `now`. A running one is measured up to `now`, or to the clock
        // if `now` is null.
        var end = this.End ?? now ?? DateTimeOffset.Now;
        var elapsed = end - this.Start;
        // An end before the start is clamped to zero rather than returned as a negative span.
        return elapsed > TimeSpan.Zero ? elapsed : TimeSpan.Zero;
    }

    /// <summary>
    /// Cuánto de esta entry cae dentro del intervalo indicado.
    /// </summary>
    public TimeSpan TimeIn(DateInterval interval, DateTimeOffset? now = null)
    {
        // The overlap runs from the later start to the earlier end. An entry from 9:00 to 11:00
        // against an interval from 10:00 to 12:00 gives 1 h, and disjoint ranges give zero.
        var start = Start > interval.Start ? Start : interval.Start;
        var end = this.End ?? now ?? DateTimeOffset.Now;
        var clippedEnd = end < interval.End ? end : interval.End;
        var overlap = clippedEnd - start;
        return overlap > TimeSpan.Zero ? overlap : TimeSpan.Zero;
    }
}
