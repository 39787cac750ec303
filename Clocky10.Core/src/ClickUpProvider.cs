/*
 * Adapts the ClickUp API wrapper to the task and remote-timer interfaces for one account and team.
 * The fetch methods list spaces, folders, lists and tasks, and every API task becomes a TaskRef
 * through Map, which takes space names from _spaceNames; those names therefore stay null until
 * some call has listed the spaces. Tasks returned by the fetch, create and complete methods are
 * stored in _taskCache by id, and CurrentTimerAsync reads that cache before going to the network.
 * Timer calls pass straight through with the team id, while DiscardTimerAsync chains a stop and a
 * delete.
 */
namespace Clocky10.Core;

/// <summary>Conector de ClickUp con el Espacio y el Filtro de Equipo de cada cuenta.</summary>
public sealed class ClickUpProvider(
    ClickUpApi api,
    string accountId,
    string teamId,
    long? userId,
    bool onlyMine,
    IReadOnlyList<string>? spaceIds = null,
    int maxPages = 15) : ITaskProvider, IRemoteTimerProvider
{
    private readonly ClickUpApi _api = api;
    private readonly string _teamId = teamId;
    private readonly long? _userId = userId;
    private readonly bool _onlyMine = onlyMine;
    /// <summary>
    /// An empty list means no space filter: FetchProjectsAsync walks every space, and
    /// FetchTasksAsync passes the empty list on to TasksAsync.
    /// </summary>
    private readonly IReadOnlyList<string> _spaceIds = spaceIds ?? [];
    /// <summary>
    /// Caps the pages FetchTasksAsync asks for. With 15, only pages 0 to 14 are read, even if the
    /// server reports more.
    /// </summary>
    private readonly int _maxPages = maxPages;

    public string DisplayName => "ClickUp";
    public string AccountId { get; } = accountId;

    /// <summary>
    /// Maps space id to name and is filled whenever spaces are listed. Map and the timer fallback
    /// read it and leave SpaceName null for ids not found here.
    /// </summary>
    private readonly Dictionary<string, string> _spaceNames = [];

    /// <summary>
    /// Maps task id to its latest TaskRef; a later write replaces an earlier one, and nothing in
    /// this class removes entries.
    /// </summary>
    private readonly Dictionary<string, TaskRef> _taskCache = [];

    /// <inheritdoc />
    public async Task<IReadOnlyList<ProjectList>> FetchProjectsAsync(CancellationToken cancellationToken = default)
    {
        // Names are stored for every space, including those outside the filter, so Map can name
        // the space of any task.
        var spaces = await _api.SpacesAsync(_teamId, cancellationToken);
        foreach (var space in spaces)
        {
            _spaceNames[space.Id.Value] = space.Name;
        }

        // For example, with spaces A, B and C and _spaceIds holding only B, only B's folders and
        // lists are requested.
        IReadOnlyList<CUSpace> inScope = _spaceIds.Count == 0
            ? spaces
            : [.. spaces.Where(s => _spaceIds.Contains(s.Id.Value))];

        // Spaces are queried at the same time. Task.WhenAll returns results in input order, so the
        // lists stay grouped by space in the filtered order.
        var perSpace = await Task.WhenAll(inScope.Select(async space =>
        {
            // Both requests for the space start before either is awaited, and both must finish
            // before their results are read.
            var foldersReq = _api.FoldersAsync(space.Id.Value, cancellationToken);
            var listsReq = _api.FolderlessListsAsync(space.Id.Value, cancellationToken);
            await Task.WhenAll(foldersReq, listsReq);

            var result = new List<ProjectList>();
            // Only folders with Hidden set to true are skipped; null and false both count as
            // visible.
            foreach (var folder in (await foldersReq).Where(f => f.Hidden != true))
            {
                var lists = folder.Lists ?? [];
                foreach (var list in lists)
                {
                    // SiblingCount is the number of lists in the same folder, so a folder with 3
                    // lists gives each of its 3 entries a count of 3.
                    result.Add(new ProjectList
                    {
                        Id = list.Id.Value,
                        Location = new TaskLocation
                        {
                            SpaceId = space.Id.Value,
                            SpaceName = space.Name,
                            FolderId = folder.Id.Value,
                            FolderName = folder.Name,
                            ListId = list.Id.Value,
                            ListName = list.Name,
                        },
                        SiblingCount = lists.Count,
                        AccountId = AccountId,
                    });
                }
            }

            // Lists outside any folder get a location without folder fields, and their
            // SiblingCount counts the folderless lists of the space.
            var direct = await listsReq;
            foreach (var list in direct)
            {
                result.Add(new ProjectList
                {
                    Id = list.Id.Value,
                    Location = new TaskLocation { SpaceId = space.Id.Value, SpaceName = space.Name, ListId = list.Id.Value, ListName = list.Name },
                    SiblingCount = direct.Count,
                    AccountId = AccountId,
                });
            }

            return result;
        }));

        // Flattens the result space by space; within each space, folder lists come before
        // folderless lists.
        return [.. perSpace.SelectMany(c => c)];
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<TaskRef>> FetchTasksAsync(CancellationToken cancellationToken = default)
    {
        // Names are loaded only when the dictionary is empty, so a space created after the first
        // load keeps a null name here until FetchProjectsAsync runs.
        if (_spaceNames.Count == 0)
        {
            foreach (var space in await _api.SpacesAsync(_teamId, cancellationToken))
            {
                _spaceNames[space.Id.Value] = space.Name;
            }
        }

        var all = new List<TaskRef>();
        for (int page = 0; page < _maxPages; page++)
        {
            // The user filter is sent only when _onlyMine is set; if _userId is null, no user
            // filter is sent either way.
            var (batch, lastPage) = await _api.TasksAsync(_teamId, _onlyMine ? _userId : null, _spaceIds, page, cancellationToken);
            all.AddRange(batch.Select(Map));
            // Paging stops on the server's last-page flag or an empty batch. If neither comes, it
            // stops after _maxPages requests.
            if (lastPage || batch.Count == 0)
            {
                break;
            }
        }

        // The cache is written only after every page has arrived, so an exception from any page
        // leaves it unchanged.
        foreach (var task in all)
        {
            _taskCache[task.Id] = task;
        }

        return all;
    }

    /// <summary>
    /// Crea una tarea en la lista indicada.
    /// </summary>
    /// <exception cref="ClickUpException">Rechazada por el servidor.</exception>
    public async Task<TaskRef> CreateTaskAsync(string name, ProjectList list, CancellationToken cancellationToken = default)
    {
        var task = await _api.CreateTaskAsync(list.Id, name, _userId, cancellationToken);
        // The location comes from the chosen list rather than the response, so space and folder
        // names are present even when _spaceNames is empty.
        var mapped = Map(task) with { Location = list.Location };
        _taskCache[mapped.Id] = mapped;
        return mapped;
    }

    /// <summary>
    /// Marca una tarea como completada, sin tocar la lista.
    /// </summary>
    /// <remarks>
    /// Si la referencia no lleva la lista, se pide la tarea para saberla; el estado de cierre se busca
    /// entre los de esa lista.
    /// </remarks>
    /// <exception cref="ClickUpException">Rechazada por el servidor.</exception>
    public async Task<TaskRef> CompleteTaskAsync(TaskRef task, CancellationToken cancellationToken = default)
    {
        // The list id is taken from the reference first; the task is fetched only when that is
        // missing, and if neither gives a list the call fails before any status change.
        var listId = task.Location.ListId
            ?? (await _api.TaskAsync(task.Id, cancellationToken)).List?.Id.Value
            ?? throw ClickUpException.Decoding("No se sabe en qué lista está la tarea.");

        var statuses = await _api.ListStatusesAsync(listId, cancellationToken);
        // If no completion status is found among the list's statuses, the call fails here and the
        // task is left untouched.
        var done = CUStatus.Completion(statuses)
            ?? throw ClickUpException.Decoding("La lista no tiene un estado de «completada».");

        var updated = Map(await _api.SetTaskStatusAsync(task.Id, done, cancellationToken));
        // La respuesta puede traer menos detalle de ubicación que la referencia de entrada: lo que ya
        // se sabía de la tarea no hay por qué perderlo.
        if (updated.Location.ListId is null)
        {
            // The whole incoming location is used only when the response lacks a list id.
            updated = updated with { Location = task.Location };
        }
        if (updated.Location.SpaceName is null)
        {
            // The space name is patched on its own, because a response can carry a list id while
            // the space is still missing from _spaceNames.
            updated = updated with { Location = updated.Location with { SpaceName = task.Location.SpaceName } };
        }
        _taskCache[updated.Id] = updated;
        return updated;
    }

    /// <summary>
    /// Always goes to the network, even when the task is cached, and refreshes the cache entry.
    /// </summary>
    public async Task<TaskRef> FetchTaskAsync(string id, CancellationToken cancellationToken = default)
    {
        var mapped = Map(await _api.TaskAsync(id, cancellationToken));
        _taskCache[id] = mapped;
        return mapped;
    }

    /// <inheritdoc />
    public async Task<RemoteTimer?> CurrentTimerAsync(CancellationToken cancellationToken = default)
    {
        // A null entry means no timer is running for this user.
        var entry = await _api.CurrentTimeEntryAsync(_teamId, _userId, cancellationToken);
        if (entry is null)
        {
            return null;
        }

        var remoteTaskId = entry.Task?.Id.Value;
        TaskRef? task = null;
        if (remoteTaskId != null)
        {
            // A cache hit saves a request, but the cached task can be older than the platform's
            // current state.
            if (_taskCache.TryGetValue(remoteTaskId, out var cached))
            {
                task = cached;
            }
            else
            {
                CUTask? fetched = null;
                // The filter lets exceptions through only once cancellation has been requested;
                // any other failure leaves fetched null and falls back to the entry's own data.
                try
                {
                    fetched = await _api.TaskAsync(remoteTaskId, cancellationToken);
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // Sin el detalle de la tarea, se rellena con lo que trae la entrada de tiempo.
                }

                if (fetched != null)
                {
                    task = Map(fetched);
                    _taskCache[remoteTaskId] = task;
                }
                else
                {
                    var entryLocation = entry.TaskLocation;
                    // The fallback built from the time entry is not cached, so the next call tries
                    // the fetch again. Its SpaceName comes from the entry first and then from
                    // _spaceNames.
                    task = new TaskRef
                    {
                        Id = remoteTaskId,
                        Name = entry.Task?.Name ?? "Tarea de ClickUp",
                        Source = TaskSource.ClickUp,
                        Url = $"https://app.clickup.com/t/{remoteTaskId}",
                        Status = entry.Task?.Status?.Status,
                        Location = new TaskLocation
                        {
                            SpaceId = entryLocation?.SpaceId?.Value,
                            SpaceName = entryLocation?.SpaceName ?? (entryLocation?.SpaceId is { } sid && _spaceNames.TryGetValue(sid.Value, out var known) ? known : null),
                            FolderId = entryLocation?.FolderId?.Value,
                            FolderName = entryLocation?.FolderName,
                            ListId = entryLocation?.ListId?.Value,
                            ListName = entryLocation?.ListName,
                        },
                        AccountId = AccountId,
                    };
                }
            }
        }

        // When the entry has no task, both TaskId and Task are null. Start is null when the entry
        // carries no start time.
        return new RemoteTimer(entry.Id.Value, remoteTaskId, task, entry.Start?.DateFromMillis);
    }

    /// <inheritdoc />
    public async Task<string?> StartTimerAsync(string taskId, CancellationToken cancellationToken = default)
        => (await _api.StartTimerAsync(_teamId, taskId, cancellationToken))?.Id.Value;

    /// <inheritdoc />
    public Task StopTimerAsync(CancellationToken cancellationToken = default)
        => _api.StopTimerAsync(_teamId, cancellationToken);

    /// <inheritdoc />
    public Task UpdateTimesAsync(string remoteId, DateTimeOffset start, DateTimeOffset end, CancellationToken cancellationToken = default)
        => _api.UpdateTimeEntryAsync(_teamId, remoteId, start, end, cancellationToken);

    public Task DeleteTimeEntryAsync(string remoteId, CancellationToken cancellationToken = default)
        => _api.DeleteTimeEntryAsync(_teamId, remoteId, cancellationToken);

    /// <inheritdoc cref="IRemoteTimerProvider.DiscardTimerAsync" />
    /// <remarks>
    /// Para el timer y luego borra la entrada `remoteId` o, si no se pasa, la que devuelve la parada.
    /// </remarks>
    public async Task DiscardTimerAsync(string? remoteId, CancellationToken cancellationToken = default)
    {
        // stoppedId is used only when the caller gives no remoteId.
        string? stoppedId = null;
        try
        {
            // A failed stop is tolerated, so the delete can still go ahead for a known remoteId.
            stoppedId = await _api.StopTimerAsync(_teamId, cancellationToken);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Nada que parar: la entrada de remoteId, si se conoce, sigue por borrar.
        }

        // An explicit remoteId wins over the id returned by the stop. With both null nothing is
        // deleted, and errors from the delete propagate.
        var target = remoteId ?? stoppedId;
        if (target is null)
        {
            return;
        }

        await _api.DeleteTimeEntryAsync(_teamId, target, cancellationToken);
    }

    private TaskRef Map(CUTask t)
    {
        // A folder counts as hidden when it is flagged hidden or named "hidden". Its id and name
        // are then dropped, and the task appears as if it had no folder.
        var hiddenFolder = t.Folder?.Hidden == true || t.Folder?.Name == "hidden";
        var spaceId = t.Space?.Id.Value;
        return new TaskRef
        {
            Id = t.Id,
            Name = t.Name,
            Source = TaskSource.ClickUp,
            Url = t.Url ?? $"https://app.clickup.com/t/{t.Id}",
            Status = t.Status?.Status,
            Location = new TaskLocation
            {
                SpaceId = spaceId,
                SpaceName = spaceId != null && _spaceNames.TryGetValue(spaceId, out var known) ? known : null,
                FolderId = hiddenFolder ? null : t.Folder?.Id.Value,
                FolderName = hiddenFolder ? null : t.Folder?.Name,
                ListId = t.List?.Id.Value,
                ListName = t.List?.Name,
            },
            UpdatedAt = t.DateUpdated?.DateFromMillis,
            DueDate = t.DueDate?.DateFromMillis,
            DueHasTime = t.DueDateTime,
            StatusType = t.Status?.Type,
            AccountId = AccountId,
        };
    }
}
