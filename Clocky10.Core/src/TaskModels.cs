using System.Text.Json.Serialization;

namespace Clocky10.Core;

/// <summary>Origen de una tarea. El valor rawValue se persiste.</summary>
public enum TaskSource { ClickUp, Local }

/// <summary>Nivel de la jerarquía de ClickUp que hace de cliente. Folder es el que la app llama «cliente».</summary>
public enum ClientLevel { Space, Folder, List }

/// <summary>
/// RawValue strings are persisted, so changing one leaves stored values unreadable. An unknown
/// ClientLevel is written as "list". Parsing is exact and case-sensitive; any other text gives
/// null.
/// </summary>
public static class TaskEnumExtensions
{
    /// <summary>Valor del enum como raw string, fijo y estable (no cambia con renombrar el miembro C#).</summary>
    public static string RawValue(this TaskSource source) => source == TaskSource.ClickUp ? "clickup" : "local";

    /// <summary>Raw string para persistencia y diagnóstico del nivel de cliente.</summary>
    public static string RawValue(this ClientLevel level) => level switch
    {
        ClientLevel.Space => "space",
        ClientLevel.Folder => "folder",
        _ => "list",
    };

    /// <summary>Valor persistido → enum; null si falta o no se reconoce.</summary>
    public static ClientLevel? ParseClientLevel(this string? raw) => raw switch
    {
        "space" => ClientLevel.Space,
        "folder" => ClientLevel.Folder,
        "list" => ClientLevel.List,
        _ => null,
    };

    /// <summary>Nombre visible para la UI de configuración: Espacio / Carpeta / Lista.</summary>
    public static string Label(this ClientLevel level) => level switch
    {
        ClientLevel.Space => "Espacio",
        ClientLevel.Folder => "Carpeta",
        _ => "Lista",
    };
}

/// <summary>
/// Ubicación de una tarea en ClickUp, aplanada desde space + folder + list de la jerarquía.
/// Los campos de CARPETA son null cuando la lista vive directo en el Space. Los nombres son
/// los snapshots de ClickUp en el momento de capturar.
/// </summary>
public sealed record TaskLocation
{
    /// <summary>Nombre del cliente cuando no se conoce ninguna parte de la ubicación.</summary>
    public const string UnassignedName = "Sin cliente";

    /// <summary>
    /// This is a shared immutable instance. Record equality is by value, so any location with every
    /// field null equals None.
    /// </summary>
    public static readonly TaskLocation None = new();

    /// <summary>
    /// The JSON names are fixed, so renaming a property does not change the stored format. The
    /// Space key falls back to SpaceName, which means spaces without ids but with the same name
    /// group together.
    /// </summary>
    [JsonPropertyName("spaceId")]
    public string? SpaceId { get; init; }

    [JsonPropertyName("spaceName")]
    public string? SpaceName { get; init; }

    /// <summary>
    /// The Folder key falls back to ListId and then SpaceId. A list that sits directly in a Space
    /// therefore groups by its own list id.
    /// </summary>
    [JsonPropertyName("folderId")]
    public string? FolderId { get; init; }

    [JsonPropertyName("folderName")]
    public string? FolderName { get; init; }

    /// <summary>
    /// The List key and name never fall back to the Space. With no list and no folder, every such
    /// task shares the "_none" key and the unassigned name.
    /// </summary>
    [JsonPropertyName("listId")]
    public string? ListId { get; init; }

    [JsonPropertyName("listName")]
    public string? ListName { get; init; }

    /// <summary>
    /// Nombre canónico del cliente a un nivel de agrupación. Folder cae a List cuando no hay carpeta
    /// (la lista es su cliente) y luego al Space. List cae a Folder cuando falta la lista.
    /// </summary>
    public string ClientName(ClientLevel level) => level switch
    {
        ClientLevel.Space => SpaceName ?? UnassignedName,
        ClientLevel.Folder => FolderName ?? ListName ?? SpaceName ?? UnassignedName,
        _ => ListName ?? FolderName ?? UnassignedName,
    };

    /// <summary>
    /// Clave del cliente a un nivel de agrupación, usada por las agrupaciones de historial y gráfica.
    /// La id estable gana sobre el nombre.
    /// </summary>
    public string ClientKey(ClientLevel level) => level switch
    {
        ClientLevel.Space => SpaceId ?? SpaceName ?? "_none",
        ClientLevel.Folder => FolderId ?? ListId ?? SpaceId ?? "_none",
        _ => ListId ?? FolderId ?? "_none",
    };

    /// <summary>«{Space} › {Folder} › {List}» para el detalle del historial; vacío sin nada.</summary>
    [JsonIgnore]
    public string Breadcrumb => string.Join(" › ", new[] { SpaceName, FolderName, ListName }.Where(s => s != null));
}

/// <summary>
/// Forma canónica que usa la UI para cualquier tarea, proceda de ClickUp o sea local (las locales
/// se tratan internamente como tareas reales; la UI no las distingue salvo por un indicador
/// discreto en el header).
/// </summary>
public sealed record TaskRef
{
    /// <summary>
    /// Id, Name and Source are required. System.Text.Json fails deserialization when any of them is
    /// absent.
    /// </summary>
    [JsonPropertyName("id")]
    public required string Id { get; init; }
    [JsonPropertyName("name")]
    public required string Name { get; init; }
    [JsonPropertyName("source")]
    public required TaskSource Source { get; init; }
    [JsonPropertyName("url")]
    public string? Url { get; init; }
    /// <summary>
    /// This is the display text only. IsDone reads StatusType and matches only the exact lowercase
    /// "done" or "closed".
    /// </summary>
    [JsonPropertyName("status")]
    public string? Status { get; init; }
    /// <summary>
    /// When "location" is absent, the property keeps the shared None instance.
    /// </summary>
    [JsonPropertyName("location")]
    public TaskLocation Location { get; init; } = TaskLocation.None;

    /// <summary>date_updated de ClickUp; nulo si no se conoce.</summary>
    [JsonPropertyName("updatedAt")]
    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>Fecha límite de ClickUp cuando due_date viene informado.</summary>
    [JsonPropertyName("dueDate")]
    public DateTimeOffset? DueDate { get; init; }

    /// <summary>Indica si la fecha límite incluye hora; nulo si no se conoce.</summary>
    [JsonPropertyName("dueHasTime")]
    public bool? DueHasTime { get; init; }

    /// <summary>
    /// Tipo de estado según ClickUp (open, custom, done, closed). Nulo si el caller no lo conoce.
    /// </summary>
    [JsonPropertyName("statusType")]
    public string? StatusType { get; init; }

    /// <summary>Cuenta a la que pertenece la tarea; nulo si no se conoce.</summary>
    [JsonPropertyName("accountId")]
    public string? AccountId { get; init; }

    /// <summary>La tarea está terminada (tipo de estado done o closed).</summary>
    [JsonIgnore]
    public bool IsDone => StatusType is "done" or "closed";
}
