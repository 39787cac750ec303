// Stand-in for the ClickUp API v2 server, used by the tests. It is written from the calls that
// Clocky10.Core's ClickUpApi makes (paths, query parameters and the JSON its models read), not
// from the real service, and it answers only those calls.

using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace ClickUp.Stub;

/// <summary>Estado de una lista: texto, tipo (open, custom, done, closed) y color.</summary>
public sealed record StubStatus(string Status, string Type, string Color = "#87909e");

public sealed record StubUser(long Id, string Username, string? Email);

public sealed record StubTeam(string Id, string Name);

public sealed record StubSpace(string Id, string TeamId, string Name);

public sealed record StubFolder(string Id, string SpaceId, string Name, bool Hidden);

/// <summary>Una lista; FolderId null = lista directa en el espacio.</summary>
public sealed record StubList(string Id, string SpaceId, string? FolderId, string Name, IReadOnlyList<StubStatus> Statuses);

public sealed class StubTask
{
    public required string Id { get; init; }
    public required string Name { get; set; }
    public required string ListId { get; init; }
    public required string Status { get; set; }
    public string? Url { get; set; }
    public List<long> Assignees { get; } = [];
    /// <summary>Fecha límite en ms desde epoch.</summary>
    public long? DueDate { get; set; }
    public bool? DueDateTime { get; set; }
    /// <summary>Última modificación en ms desde epoch; ordena el listado de tareas.</summary>
    public long DateUpdated { get; set; }
}

public sealed class StubTimeEntry
{
    public required string Id { get; init; }
    public required string TeamId { get; init; }
    public required string TaskId { get; init; }
    public required long UserId { get; init; }
    /// <summary>Inicio en ms desde epoch.</summary>
    public long Start { get; set; }
    /// <summary>Fin en ms desde epoch; null mientras corre.</summary>
    public long? End { get; set; }
}

/// <summary>
/// HttpMessageHandler that keeps the ClickUp state in memory and answers the ClickUpApi calls.
/// Seed it with the Add methods, hand it to <c>new HttpClient(handler)</c>, and inspect the
/// state afterwards. One lock serialises every request and every seed.
/// </summary>
public sealed class ClickUpStubHandler : HttpMessageHandler
{
    public const int PageSize = 100;
    /// <summary>Id de la carpeta oculta con la que ClickUp envuelve las listas sin carpeta.</summary>
    public const string HiddenFolderId = "0";

    private static readonly StubStatus[] DefaultStatuses = [new("to do", "open"), new("complete", "closed")];

    private readonly object _gate = new();
    private readonly Dictionary<string, StubUser> _users = [];
    private readonly List<StubTeam> _teams = [];
    private readonly List<StubSpace> _spaces = [];
    private readonly List<StubFolder> _folders = [];
    private readonly List<StubList> _lists = [];
    private readonly List<StubTask> _tasks = [];
    private readonly List<StubTimeEntry> _entries = [];
    private int _nextId = 9000;

    /// <summary>Reloj del servidor: fija el inicio de los timers y date_updated.</summary>
    public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

    private long NowMs => Clock().ToUnixTimeMilliseconds();

    // -- siembra e inspección -------------------------------------------------------

    public StubUser AddUser(string token, long id, string username, string? email = null)
    {
        var user = new StubUser(id, username, email);
        lock (_gate) _users[token] = user;
        return user;
    }

    public void AddTeam(string id, string name) { lock (_gate) _teams.Add(new(id, name)); }

    public void AddSpace(string teamId, string id, string name) { lock (_gate) _spaces.Add(new(id, teamId, name)); }

    public void AddFolder(string spaceId, string id, string name, bool hidden = false)
    {
        lock (_gate) _folders.Add(new(id, spaceId, name, hidden));
    }

    /// <summary>Añade una lista; sin estados lleva «to do» (open) y «complete» (closed).</summary>
    public void AddList(string spaceId, string id, string name, string? folderId = null, params StubStatus[] statuses)
    {
        lock (_gate) _lists.Add(new(id, spaceId, folderId, name, statuses.Length > 0 ? statuses : DefaultStatuses));
    }

    /// <summary>Añade una tarea en el primer estado de su lista; el resto se ajusta en el objeto devuelto.</summary>
    public StubTask AddTask(string listId, string id, string name, params long[] assignees)
    {
        lock (_gate) return NewTask(List(listId), id, name, assignees);
    }

    public StubTimeEntry AddTimeEntry(string teamId, string taskId, long userId, DateTimeOffset start, DateTimeOffset? end = null)
    {
        lock (_gate)
        {
            var entry = new StubTimeEntry
            {
                Id = NextId(), TeamId = teamId, TaskId = taskId, UserId = userId,
                Start = start.ToUnixTimeMilliseconds(), End = end?.ToUnixTimeMilliseconds(),
            };
            _entries.Add(entry);
            return entry;
        }
    }

    public IReadOnlyList<StubTask> Tasks { get { lock (_gate) return [.. _tasks]; } }

    public IReadOnlyList<StubTimeEntry> TimeEntries { get { lock (_gate) return [.. _entries]; } }

    public StubTask Task(string id) { lock (_gate) return FindTask(id); }

    // -- transporte -------------------------------------------------------------------

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var raw = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancellationToken);
        lock (_gate)
        {
            try
            {
                // ClickUp takes the personal token as is, with no scheme.
                var token = request.Headers.TryGetValues("Authorization", out var values) ? values.FirstOrDefault() : null;
                if (token is null || !_users.TryGetValue(token, out var user))
                {
                    throw new Fail(HttpStatusCode.Unauthorized, "Token invalid", "OAUTH_025");
                }

                var path = request.RequestUri!.AbsolutePath;
                const string prefix = "/api/v2/";
                if (!path.StartsWith(prefix, StringComparison.Ordinal)) throw NotFound("Route");
                var segments = path[prefix.Length..].Split('/', StringSplitOptions.RemoveEmptyEntries)
                                                    .Select(Uri.UnescapeDataString).ToArray();
                var query = HttpUtility.ParseQueryString(request.RequestUri.Query);
                JsonObject? body;
                try { body = raw.Length == 0 ? null : JsonNode.Parse(raw) as JsonObject; }
                catch (JsonException) { throw new Fail(HttpStatusCode.BadRequest, "Invalid JSON body", "INPUT_000"); }

                return Reply(HttpStatusCode.OK, Route(request.Method.Method, segments, query, body, user));
            }
            catch (Fail fail)
            {
                return Reply(fail.Code, new JsonObject { ["err"] = fail.Message, ["ECODE"] = fail.Ecode });
            }
        }
    }

    private static HttpResponseMessage Reply(HttpStatusCode code, JsonNode body) => new(code)
    {
        Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
    };

    private JsonNode Route(string method, string[] path, NameValueCollection query, JsonObject? body, StubUser user) =>
        (method, path) switch
        {
            ("GET", ["user"]) => new JsonObject { ["user"] = UserJson(user.Id) },
            ("GET", ["team"]) => new JsonObject { ["teams"] = Array(_teams.Select(TeamJson)) },
            ("GET", ["team", var t, "space"]) => new JsonObject
            {
                ["spaces"] = Array(_spaces.Where(s => s.TeamId == Team(t).Id).Select(s => Named(s.Id, s.Name))),
            },
            ("GET", ["space", var s, "folder"]) => new JsonObject
            {
                ["folders"] = Array(_folders.Where(f => f.SpaceId == Space(s).Id).Select(FolderJson)),
            },
            ("GET", ["space", var s, "list"]) => new JsonObject
            {
                ["lists"] = Array(_lists.Where(l => l.SpaceId == Space(s).Id && l.FolderId is null).Select(l => Named(l.Id, l.Name))),
            },
            ("GET", ["team", var t, "task"]) => TeamTasks(Team(t), query),
            ("GET", ["task", var id]) => TaskJson(FindTask(id)),
            ("PUT", ["task", var id]) => SetStatus(FindTask(id), Text(body, "status")),
            ("POST", ["list", var l, "task"]) => CreateTask(List(l), body),
            ("GET", ["list", var l]) => ListDetail(List(l)),
            ("GET", ["team", var t, "time_entries", "current"]) => CurrentEntry(Team(t), query, user),
            ("POST", ["team", var t, "time_entries", "start"]) => StartEntry(Team(t), Text(body, "tid"), user),
            ("POST", ["team", var t, "time_entries", "stop"]) => StopEntry(Team(t), user),
            ("PUT", ["team", var t, "time_entries", var e]) => UpdateEntry(Entry(Team(t), e), body),
            ("DELETE", ["team", var t, "time_entries", var e]) => DeleteEntry(Entry(Team(t), e)),
            _ => throw NotFound("Route"),
        };

    // -- tareas -------------------------------------------------------------------------

    private JsonObject TeamTasks(StubTeam team, NameValueCollection query)
    {
        var page = int.TryParse(query["page"], CultureInfo.InvariantCulture, out var p) ? p : 0;
        var assignees = (query.GetValues("assignees[]") ?? []).Select(long.Parse).ToHashSet();
        var spaceIds = (query.GetValues("space_ids[]") ?? []).ToHashSet();
        var includeClosed = query["include_closed"] == "true";

        var spaces = _spaces.Where(s => s.TeamId == team.Id).Select(s => s.Id).ToHashSet();
        var matching = _tasks
            .Where(t => spaces.Contains(List(t.ListId).SpaceId))
            .Where(t => spaceIds.Count == 0 || spaceIds.Contains(List(t.ListId).SpaceId))
            .Where(t => assignees.Count == 0 || t.Assignees.Any(assignees.Contains))
            .Where(t => includeClosed || StatusOf(t).Type is not ("done" or "closed"))
            .OrderByDescending(t => t.DateUpdated)
            .ToList();
        var slice = matching.Skip(page * PageSize).Take(PageSize);
        return new JsonObject
        {
            ["tasks"] = Array(slice.Select(TaskJson)),
            ["last_page"] = (page + 1) * PageSize >= matching.Count,
        };
    }

    private JsonObject CreateTask(StubList list, JsonObject? body)
    {
        var name = Text(body, "name");
        var assignees = (body?["assignees"] as JsonArray ?? []).Select(n => Long(n) ?? throw BadRequest("assignees"));
        return TaskJson(NewTask(list, NextId(), name, [.. assignees]));
    }

    private JsonObject SetStatus(StubTask task, string status)
    {
        var match = List(task.ListId).Statuses.FirstOrDefault(s => string.Equals(s.Status, status, StringComparison.OrdinalIgnoreCase))
                    ?? throw new Fail(HttpStatusCode.BadRequest, "Status does not exist", "ITEM_114");
        task.Status = match.Status;
        task.DateUpdated = NowMs;
        return TaskJson(task);
    }

    private JsonObject ListDetail(StubList list)
    {
        var json = Named(list.Id, list.Name);
        json["statuses"] = Array(list.Statuses.Select((s, i) => StatusJson(s, i)));
        return json;
    }

    private StubTask NewTask(StubList list, string id, string name, long[] assignees)
    {
        var task = new StubTask
        {
            Id = id, Name = name, ListId = list.Id, Status = list.Statuses[0].Status,
            Url = $"https://app.clickup.com/t/{id}", DateUpdated = NowMs,
        };
        task.Assignees.AddRange(assignees);
        _tasks.Add(task);
        return task;
    }

    // -- registros de tiempo --------------------------------------------------------------

    private JsonObject CurrentEntry(StubTeam team, NameValueCollection query, StubUser user)
    {
        var userId = query["assignee"] is { } a ? long.Parse(a, CultureInfo.InvariantCulture) : user.Id;
        return new JsonObject { ["data"] = Running(team, userId) is { } e ? EntryJson(e) : null };
    }

    private JsonObject StartEntry(StubTeam team, string taskId, StubUser user)
    {
        var task = FindTask(taskId);
        if (!_spaces.Any(s => s.TeamId == team.Id && s.Id == List(task.ListId).SpaceId)) throw NotFound("Task");
        // Only one timer runs per user: starting another stops the running one.
        if (Running(team, user.Id) is { } running) running.End = NowMs;
        var entry = new StubTimeEntry { Id = NextId(), TeamId = team.Id, TaskId = task.Id, UserId = user.Id, Start = NowMs };
        _entries.Add(entry);
        return new JsonObject { ["data"] = EntryJson(entry) };
    }

    private JsonObject StopEntry(StubTeam team, StubUser user)
    {
        var entry = Running(team, user.Id) ?? throw new Fail(HttpStatusCode.BadRequest, "No time entry running", "TIMEENTRY_033");
        entry.End = NowMs;
        return new JsonObject { ["data"] = EntryJson(entry) };
    }

    private JsonObject UpdateEntry(StubTimeEntry entry, JsonObject? body)
    {
        var start = Long(body?["start"]);
        var end = Long(body?["end"]);
        if (start is null && end is null) throw BadRequest("start/end");
        entry.Start = start ?? entry.Start;
        entry.End = end ?? entry.End;
        if (entry.End < entry.Start) throw BadRequest("end before start");
        return new JsonObject { ["data"] = new JsonArray(EntryJson(entry)) };
    }

    private JsonObject DeleteEntry(StubTimeEntry entry)
    {
        _entries.Remove(entry);
        return new JsonObject { ["data"] = EntryJson(entry) };
    }

    private StubTimeEntry? Running(StubTeam team, long userId) =>
        _entries.FirstOrDefault(e => e.TeamId == team.Id && e.UserId == userId && e.End is null);

    // -- JSON -------------------------------------------------------------------------------

    private static JsonArray Array(IEnumerable<JsonNode?> items) => [.. items];

    private static JsonObject Named(string id, string name) => new() { ["id"] = id, ["name"] = name };

    private static JsonObject TeamJson(StubTeam t) => Named(t.Id, t.Name);

    private static JsonObject StatusJson(StubStatus s, int index) => new()
    {
        ["status"] = s.Status, ["color"] = s.Color, ["type"] = s.Type, ["orderindex"] = index,
    };

    private JsonObject UserJson(long id)
    {
        var user = _users.Values.FirstOrDefault(u => u.Id == id);
        return new JsonObject { ["id"] = id, ["username"] = user?.Username, ["email"] = user?.Email };
    }

    private JsonObject FolderJson(StubFolder f)
    {
        var json = Named(f.Id, f.Name);
        json["hidden"] = f.Hidden;
        json["lists"] = Array(_lists.Where(l => l.FolderId == f.Id).Select(l => Named(l.Id, l.Name)));
        return json;
    }

    private StubStatus StatusOf(StubTask task) =>
        List(task.ListId).Statuses.FirstOrDefault(s => s.Status == task.Status) ?? new StubStatus(task.Status, "custom");

    private JsonObject TaskJson(StubTask t)
    {
        var list = List(t.ListId);
        var folder = list.FolderId is { } fid ? _folders.First(f => f.Id == fid) : null;
        return new JsonObject
        {
            ["id"] = t.Id,
            ["name"] = t.Name,
            ["url"] = t.Url,
            ["status"] = StatusJson(StatusOf(t), list.Statuses.ToList().FindIndex(s => s.Status == t.Status)),
            ["date_updated"] = Ms(t.DateUpdated),
            ["due_date"] = t.DueDate is { } due ? Ms(due) : null,
            ["due_date_time"] = t.DueDateTime,
            ["assignees"] = Array(t.Assignees.Select(UserJson)),
            ["list"] = Named(list.Id, list.Name),
            // ClickUp wraps folderless lists in a hidden folder named "hidden".
            ["folder"] = folder is null
                ? new JsonObject { ["id"] = HiddenFolderId, ["name"] = "hidden", ["hidden"] = true }
                : new JsonObject { ["id"] = folder.Id, ["name"] = folder.Name, ["hidden"] = folder.Hidden },
            ["space"] = new JsonObject { ["id"] = list.SpaceId },
        };
    }

    private JsonObject EntryJson(StubTimeEntry e)
    {
        var task = _tasks.FirstOrDefault(t => t.Id == e.TaskId);
        var list = task is null ? null : List(task.ListId);
        return new JsonObject
        {
            ["id"] = e.Id,
            ["task"] = task is null
                ? new JsonObject { ["id"] = e.TaskId }
                : new JsonObject { ["id"] = task.Id, ["name"] = task.Name, ["status"] = StatusJson(StatusOf(task), 0) },
            ["wid"] = e.TeamId,
            ["user"] = UserJson(e.UserId),
            // Timestamps travel as strings; a running entry has no end and a negative duration.
            ["start"] = Ms(e.Start),
            ["end"] = e.End is { } end ? Ms(end) : null,
            ["duration"] = Ms(e.End is { } stop ? stop - e.Start : -e.Start),
            ["task_location"] = list is null ? null : new JsonObject
            {
                ["list_id"] = list.Id,
                ["folder_id"] = list.FolderId ?? HiddenFolderId,
                ["space_id"] = list.SpaceId,
            },
        };
    }

    private static string Ms(long ms) => ms.ToString(CultureInfo.InvariantCulture);

    private static long? Long(JsonNode? node) => node switch
    {
        JsonValue v when v.TryGetValue<long>(out var n) => n,
        JsonValue v when v.TryGetValue<string>(out var s) && long.TryParse(s, CultureInfo.InvariantCulture, out var n) => n,
        _ => null,
    };

    private static string Text(JsonObject? body, string name) =>
        body?[name] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : throw BadRequest(name);

    // -- búsquedas ---------------------------------------------------------------------------

    private StubTeam Team(string id) => _teams.FirstOrDefault(t => t.Id == id) ?? throw NotFound("Team");

    private StubSpace Space(string id) => _spaces.FirstOrDefault(s => s.Id == id) ?? throw NotFound("Space");

    private StubList List(string id) => _lists.FirstOrDefault(l => l.Id == id) ?? throw NotFound("List");

    private StubTask FindTask(string id) => _tasks.FirstOrDefault(t => t.Id == id) ?? throw NotFound("Task");

    private StubTimeEntry Entry(StubTeam team, string id) =>
        _entries.FirstOrDefault(e => e.TeamId == team.Id && e.Id == id) ?? throw NotFound("Time entry");

    private string NextId() => (++_nextId).ToString(CultureInfo.InvariantCulture);

    private static Fail NotFound(string what) => new(HttpStatusCode.NotFound, $"{what} not found", "NOT_FOUND");

    private static Fail BadRequest(string field) => new(HttpStatusCode.BadRequest, $"Invalid {field}", "INPUT_005");

    /// <summary>Respuesta de error de ClickUp: {"err", "ECODE"} con su código HTTP.</summary>
    private sealed class Fail(HttpStatusCode code, string message, string ecode) : Exception(message)
    {
        public HttpStatusCode Code { get; } = code;
        public string Ecode { get; } = ecode;
    }
}
