namespace Clocky10.Core;

/// <summary>
/// Timer corriendo en la plataforma, leído desde fuera.
/// </summary>
/// <remarks>
/// Además del id de la tarea lleva su referencia, si se pudo obtener: pasarla entera evita un re-fetch.
/// </remarks>
public sealed record RemoteTimer(string RemoteId, string? TaskId, TaskRef? Task, DateTimeOffset? Start);

/// <summary>
/// Almacén de anotaciones de tiempo.
/// </summary>
public interface IEntryStore
{
    /// <summary>Anotaciones en el orden guardado, la más antigua primero.</summary>
    IReadOnlyList<TimeEntry> Entries { get; }

    /// <summary>Sustituye la anotación con el mismo Id o, si no hay, la añade al final.</summary>
    void Upsert(TimeEntry entry);

    void Delete(Guid id);
}

/// <summary>
/// Un proveedor de tareas.
/// </summary>
public interface ITaskProvider
{
    /// <summary>
    /// A provider's label. ClickUpProvider returns the same fixed value for every account, so it
    /// cannot tell two accounts apart. AccountId is what separates them.
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// La cuenta que posee estas tareas.
    /// </summary>
    /// <remarks>
    /// Puede haber varias cuentas: sin esto las tareas de una y otra se mezclan y, al tocarlas, se
    /// hablaría con la cuenta equivocada.
    /// </remarks>
    string AccountId { get; }

    /// <param name="cancellationToken">Cancela la consulta de red.</param>
    /// <exception cref="ClickUpException">La plataforma rechazó el token o no se pudo hablar con ella.</exception>
    Task<IReadOnlyList<TaskRef>> FetchTasksAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Un proveedor que puede leer y cambiar el timer que corre en la plataforma.
/// </summary>
public interface IRemoteTimerProvider
{
    /// <summary>
    /// Timer corriendo del usuario, o `null`.
    /// </summary>
    /// <param name="cancellationToken">Cancela la consulta de red.</param>
    Task<RemoteTimer?> CurrentTimerAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Arranca un timer sobre la tarea indicada.
    /// </summary>
    /// <remarks>
    /// Devuelve el id de la entrada de tiempo creada, o `null` si la respuesta no lo trae.
    /// </remarks>
    Task<string?> StartTimerAsync(string taskId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Cierra el timer en marcha.
    /// </summary>
    Task StopTimerAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Corrige los instantes de un intervalo ya cerrado.
    /// </summary>
    Task UpdateTimesAsync(string remoteId, DateTimeOffset start, DateTimeOffset end, CancellationToken cancellationToken = default);

    /// <summary>
    /// Borra una entrada de tiempo existente.
    /// </summary>
    Task DeleteTimeEntryAsync(string remoteId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Para el timer en marcha y, si se conoce su entrada, la borra: un descarte no debe dejar tiempo
    /// registrado.
    /// </summary>
    /// <remarks>
    /// Con `remoteId` null se borra la entrada que devuelva la parada del timer.
    /// </remarks>
    Task DiscardTimerAsync(string? remoteId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Crea una tarea en la plataforma.
    /// </summary>
    Task<TaskRef> CreateTaskAsync(string name, ProjectList list, CancellationToken cancellationToken = default);

    /// <summary>
    /// Marca la tarea como completada en la plataforma.
    /// </summary>
    Task<TaskRef> CompleteTaskAsync(TaskRef task, CancellationToken cancellationToken = default);

    /// <summary>
    /// Estructura de la cuenta: las listas en las que se puede crear una tarea.
    /// </summary>
    Task<IReadOnlyList<ProjectList>> FetchProjectsAsync(CancellationToken cancellationToken = default);
}
