/*
 * Runs the ClickUp client and provider against an in-memory handler. The constructor seeds it with
 * two users, one team, two spaces, a hidden and a visible folder, lists and a task, so each test
 * starts from the same workspace. The handler's clock reads _now, so a test can move server time
 * by assigning it. Later tests replace the handler with Fixed, which returns one status and body
 * for every request. These tests show how malformed JSON, error codes and transport exceptions
 * turn into ClickUpException kinds.
 */
using System.Net;
using System.Text.Json;
using ClickUp.Stub;

namespace Clocky10.Core.Tests;

/// <summary>
/// The ClickUp connector as the app drives it (ClickUpApi, ClickUpProvider) against the stub
/// server, then the decoding and error rules those calls rest on.
/// </summary>
public class ClickUpTests
{
    private const string Token = "pk_ana";
    /// <summary>
    /// Both are user ids. The provider filters on Me, so a task assigned only to Other must not
    /// come back.
    /// </summary>
    private const long Me = 7, Other = 8;
    private static readonly DateTimeOffset T0 = new(2025, 3, 10, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// xUnit builds a new instance for each test, so tasks and timers added in one test are not
    /// seen by the next.
    /// </summary>
    private readonly ClickUpStubHandler _server = new();
    private DateTimeOffset _now = T0;

    public ClickUpTests()
    {
        // The server reads time through this delegate, so assigning _now moves its clock. The
        // timer tests rely on this for start and stop times.
        _server.Clock = () => _now;
        _server.AddUser(Token, Me, "ana", "ana@example.com");
        _server.AddUser("pk_luis", Other, "luis");
        _server.AddTeam("T1", "Acme");
        _server.AddSpace("T1", "S1", "Clientes");
        _server.AddSpace("T1", "S2", "Interno");
        _server.AddFolder("S1", "F1", "Cliente A");
        // F2 is hidden. Its list L4 must stay out of project lists, but a task inside it can still
        // be fetched by id.
        _server.AddFolder("S1", "F2", "Archivo", hidden: true);
        _server.AddList("S1", "L1", "Web");
        _server.AddList("S1", "L2", "Diseño", "F1");
        _server.AddList("S1", "L3", "Desarrollo", "F1");
        _server.AddList("S1", "L4", "Viejo", "F2");
        _server.AddList("S2", "L9", "Nóminas");
        // t1 is the task every timer test starts or points at.
        _server.AddTask("L1", "t1", "Informe", Me);
    }

    /// <summary>
    /// disposeHandler: false means disposing a client does not dispose _server, which several
    /// clients in one test share.
    /// </summary>
    private ClickUpApi Api(string token = Token) => new(token, new HttpClient(_server, disposeHandler: false));

    /// <summary>
    /// Account id "acc", team T1 and user Me. onlyMine: true makes task queries filter by assignee,
    /// a null space list means no space filter, and maxPages caps the paging loop.
    /// </summary>
    private ClickUpProvider Provider(IReadOnlyList<string>? spaces = null, int maxPages = 15) =>
        new(Api(), "acc", "T1", Me, onlyMine: true, spaces, maxPages);

    // -- cuenta ----------------------------------------------------------------------------

    [Fact]
    public async Task Connect_ReadsUserAndTeams_WithPastedToken()
    {
        // The leading space and trailing newline mimic a pasted token. Both calls succeed, so the
        // token is trimmed before use.
        var api = Api($" {Token}\n");
        var user = await api.CurrentUserAsync();
        var teams = await api.TeamsAsync();

        Assert.Equal((Me, "ana", "ana@example.com"), (user.Id, user.Username, user.Email));
        Assert.Equal(new[] { ("T1", "Acme") }, teams.Select(t => (t.Id.Value, t.Name)));
    }

    [Fact]
    public async Task Connect_WrongToken_IsUnauthorized()
    {
        // No user added in the constructor holds this token.
        var err = await Assert.ThrowsAsync<ClickUpException>(() => Api("pk_wrong").TeamsAsync());
        Assert.Equal(ClickUpErrorKind.Unauthorized, err.Kind);
    }

    // -- listas y tareas -------------------------------------------------------------------

    [Fact]
    public async Task FetchProjects_SkipsHiddenFolders_KeepsFolderless_HonoursSpaceFilter()
    {
        // Folder lists come first (L2 and L3 in F1), then folderless L1. L4 is left out because F2
        // is hidden, and L9 because only S1 is asked for.
        var lists = await Provider(spaces: ["S1"]).FetchProjectsAsync();

        Assert.Equal(new[] { "L2", "L3", "L1" }, lists.Select(l => l.Id));
        var design = lists[0];
        // SiblingCount 2 counts the lists in F1: Diseño and Desarrollo.
        Assert.Equal(("Clientes", "F1", "Cliente A", "Diseño", 2),
            (design.Location.SpaceName, design.Location.FolderId, design.Location.FolderName, design.Location.ListName, design.SiblingCount));
        Assert.Null(lists[2].Location.FolderId);
        Assert.All(lists, l => Assert.Equal("acc", l.AccountId));
    }

    [Fact]
    public async Task FetchTasks_OnlyMine_AcrossPages_WithSpaceNames()
    {
        // 120 tasks here plus t1 and n1 make 122 of Me's tasks, more than one page of 100, so the
        // provider has to follow pages.
        for (var i = 0; i < 120; i++) _server.AddTask("L2", $"m{i}", $"Mía {i}", Me);
        // n1 has both users as assignees, so it counts as Me's. It sits in S2, so its space name
        // must be Interno.
        _server.AddTask("L9", "n1", "Nómina", Me, Other);
        _server.AddTask("L1", "o1", "De Luis", Other);
        // The status is set after adding. The query sends include_closed=false, so c1 is dropped,
        // just as Other's o1 is.
        _server.AddTask("L1", "c1", "Cerrada", Me).Status = "complete";

        var tasks = await Provider().FetchTasksAsync();

        // 121 tasks in S1 lists plus n1 in S2 give 122 ids.
        Assert.Equal(122, tasks.Select(t => t.Id).Distinct().Count());
        Assert.DoesNotContain(tasks, t => t.Id is "o1" or "c1");
        Assert.Equal("Interno", tasks.Single(t => t.Id == "n1").Location.SpaceName);
        Assert.All(tasks.Where(t => t.Id != "n1"), t => Assert.Equal("Clientes", t.Location.SpaceName));
    }

    [Fact]
    public async Task FetchTasks_StopsAtMaxPages()
    {
        // 250 tasks would need three pages of 100. With maxPages 2 the provider stops after 200.
        for (var i = 0; i < 250; i++) _server.AddTask("L1", $"m{i}", $"Mía {i}", Me);
        Assert.Equal(200, (await Provider(maxPages: 2).FetchTasksAsync()).Count);
    }

    [Fact]
    public async Task Task_InHiddenFolder_ReadsAsFolderless_WithDatesFromMillis()
    {
        var stored = _server.AddTask("L4", "h1", "Antigua", Me);
        // DueDate is in epoch milliseconds, and DueDateTime = true comes back as DueHasTime.
        stored.DueDate = 1_741_600_000_000;
        stored.DueDateTime = true;

        var task = await Provider().FetchTaskAsync("h1");

        Assert.Equal("L4", task.Location.ListId);
        // The ?? makes the single check fail if either FolderId or FolderName is set. A task in a
        // hidden folder reads as having no folder.
        Assert.Null(task.Location.FolderId ?? task.Location.FolderName);
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1_741_600_000_000), task.DueDate);
        // UpdatedAt is expected to be T0, the server clock while the task was added and read. An
        // untouched status type reads as open.
        Assert.Equal((true, T0, "open"), (task.DueHasTime, task.UpdatedAt, task.StatusType));
    }

    [Fact]
    public async Task CreateTask_InList_AssignedToMe_WithListLocation()
    {
        var provider = Provider();
        var list = (await provider.FetchProjectsAsync()).Single(l => l.Id == "L2");

        // The stored task must land in L2 with status "to do" and assignee Me. The returned
        // reference must carry the list's Location rather than an empty one.
        var created = await provider.CreateTaskAsync("Llamar", list);

        var stored = _server.Task(created.Id);
        Assert.Equal(("Llamar", "L2", "to do"), (stored.Name, stored.ListId, stored.Status));
        Assert.Equal(new[] { Me }, stored.Assignees);
        Assert.Equal(list.Location, created.Location);
    }

    [Fact]
    public async Task CompleteTask_UsesTheListsClosingStatus()
    {
        // Each status is a (status, type) pair. L5 has both a done and a closed status, and
        // completing must choose the closed one, as Completion_FirstClosed_ElseLastDone describes.
        _server.AddList("S1", "L5", "Soporte", null, new("abierta", "open"), new("hecha", "done"), new("cerrada", "closed"));
        _server.AddTask("L5", "s1", "Incidencia", Me);

        // A reference without its list makes the provider ask for the task first.
        var done = await Provider().CompleteTaskAsync(new TaskRef { Id = "s1", Name = "Incidencia", Source = TaskSource.ClickUp });

        Assert.Equal("cerrada", _server.Task("s1").Status);
        // The ListId comes from the task the provider fetched, because the reference it was given
        // had none.
        Assert.Equal(("cerrada", true, "L5"), (done.Status, done.IsDone, done.Location.ListId));
    }

    [Fact]
    public async Task CompleteTask_ListWithoutClosingStatus_FailsWithoutChangingIt()
    {
        // L6 has no status of type done or closed, so no closing status can be chosen.
        _server.AddList("S1", "L6", "Ideas", null, new("nueva", "open"), new("en curso", "custom"));
        _server.AddTask("L6", "i1", "Idea", Me);
        var task = new TaskRef { Id = "i1", Name = "Idea", Source = TaskSource.ClickUp, Location = new() { ListId = "L6" } };

        var err = await Assert.ThrowsAsync<ClickUpException>(() => Provider().CompleteTaskAsync(task));

        // The failure is reported as Decoding and comes before any write: the task keeps its first
        // status.
        Assert.Equal(ClickUpErrorKind.Decoding, err.Kind);
        Assert.Equal("nueva", _server.Task("i1").Status);
    }

    // -- timers --------------------------------------------------------------------------------

    [Fact]
    public async Task Timer_StartReadStop()
    {
        var provider = Provider();
        // The id returned on start must come back as RemoteId, together with the task id and the
        // task's name.
        var id = await provider.StartTimerAsync("t1");

        var current = await provider.CurrentTimerAsync();
        Assert.NotNull(current);
        Assert.Equal((id, "t1", "Informe"), (current.RemoteId, current.TaskId, current.Task?.Name));
        Assert.Equal(T0, current.Start);

        // Moving the clock 30 minutes gives the stop a time distinct from the start.
        _now = T0.AddMinutes(30);
        await provider.StopTimerAsync();
        Assert.Null(await provider.CurrentTimerAsync());
        // The server stores End as epoch milliseconds, so _now is converted the same way.
        Assert.Equal(_now.ToUnixTimeMilliseconds(), _server.TimeEntries.Single().End);
    }

    [Fact]
    public async Task Timer_TaskGoneOnServer_FallsBackToEntryData()
    {
        // The running entry names a task id the server does not hold. The provider must still
        // return a timer, with a fallback name and a URL built from the id.
        _server.AddTimeEntry("T1", "gone", Me, T0);

        var current = await Provider().CurrentTimerAsync();

        Assert.Equal(("gone", "Tarea de ClickUp", "https://app.clickup.com/t/gone"), (current?.TaskId, current?.Task?.Name, current?.Task?.Url));
    }

    [Fact]
    public async Task UpdateTimes_SendsWholeMilliseconds()
    {
        // A one-hour entry from T0. The update moves its start 15 minutes earlier and its end to
        // 50 minutes past T0.
        var entry = _server.AddTimeEntry("T1", "t1", Me, T0, T0.AddHours(1));

        // 0.9999 ms past the minute must be dropped, not rounded up.
        await Provider().UpdateTimesAsync(entry.Id, T0.AddMinutes(-15).AddTicks(9_999), T0.AddMinutes(50));

        Assert.Equal((T0.AddMinutes(-15).ToUnixTimeMilliseconds(), T0.AddMinutes(50).ToUnixTimeMilliseconds()), (entry.Start, entry.End));
    }

    [Fact]
    public async Task DiscardTimer_StopsAndDeletesTheRunningEntry()
    {
        var provider = Provider();
        await provider.StartTimerAsync("t1");

        // With null the provider has no entry id, so it must find the running entry itself, stop
        // it and delete it.
        await provider.DiscardTimerAsync(null);

        Assert.Empty(_server.TimeEntries);
    }

    [Fact]
    public async Task DiscardTimer_WithKnownId_DeletesEvenWhenNothingRuns()
    {
        var entry = _server.AddTimeEntry("T1", "t1", Me, T0, T0.AddHours(1));
        // The entry is already finished. Given its id, the provider deletes it although no timer
        // runs.
        await Provider().DiscardTimerAsync(entry.Id);
        Assert.Empty(_server.TimeEntries);
    }

    // -- reglas de decodificación ----------------------------------------------------------------

    [Fact]
    public void TimeEntry_MalformedField_NullsOnlyThatField()
    {
        // Each bad field becomes null on its own. start is an object and task has no id, while the
        // numeric id 42 and list_id 7 are read as strings and duration keeps its text.
        var e = JsonSerializer.Deserialize<CUTimeEntry>(
            """{"id":42,"start":{"x":1},"duration":"-5","task":{"name":"sin id"},"task_location":{"list_id":7,"space_id":"S1"}}""",
            ClickUpApi.JsonOptions)!;

        Assert.Equal(("42", "-5"), (e.Id.Value, e.Duration?.Value));
        Assert.Null(e.Start);
        Assert.Null(e.Task);
        Assert.Equal(("7", "S1"), (e.TaskLocation?.ListId?.Value, e.TaskLocation?.SpaceId?.Value));
    }

    /// <summary>
    /// None of these bodies has a usable data.id: one lacks it, one is null, one is a boolean, one
    /// has an array for data, and one has no data. Each gives no current entry instead of an
    /// exception.
    /// </summary>
    [Theory]
    [InlineData("""{"data":{"task":{"id":"t1"},"start":"1"}}""")]
    [InlineData("""{"data":{"id":null}}""")]
    [InlineData("""{"data":{"id":true}}""")]
    [InlineData("""{"data":[]}""")]
    [InlineData("""{}""")]
    public async Task TimeEntry_WithoutReadableId_GivesNoTimer(string body) =>
        Assert.Null(await Canned(HttpStatusCode.OK, body).CurrentTimeEntryAsync("T1", Me));

    [Fact]
    public async Task StartAndStop_TolerateUnreadableBodies()
    {
        // A 200 answer whose body is not JSON. Start and stop both return null instead of
        // throwing.
        var api = Canned(HttpStatusCode.OK, "<html>");
        Assert.Null(await api.StartTimerAsync("T1", "t1"));
        Assert.Null(await api.StopTimerAsync("T1"));
    }

    /// <summary>
    /// Ids may come as JSON strings or numbers, and a fractional number keeps its integer part.
    /// 9007199254740993 is above 2^53, so reading it through a double would change its last digit;
    /// every digit must survive.
    /// </summary>
    [Theory]
    [InlineData("\"901\"", "901")]
    [InlineData("901", "901")]
    [InlineData("12.9", "12")]
    [InlineData("9007199254740993", "9007199254740993")]
    public void FlexString_ReadsNumberAndStringIds(string json, string expected) =>
        Assert.Equal(expected, JsonSerializer.Deserialize<FlexString>(json, ClickUpApi.JsonOptions)!.Value);

    /// <summary>
    /// Numeric text becomes an offset from the Unix epoch in milliseconds. Other text gives null.
    /// </summary>
    [Theory]
    [InlineData("1500", 1500L)]
    [InlineData("abc", null)]
    public void FlexString_DateFromMillis(string value, long? millis) =>
        Assert.Equal(millis is { } ms ? DateTimeOffset.UnixEpoch.AddMilliseconds(ms) : (DateTimeOffset?)null, new FlexString(value).DateFromMillis);

    /// <summary>Statuses as "type:status" words; an empty status after the colon is null.</summary>
    [Theory]
    [InlineData("open:a done:b closed:c closed:d", "c")]
    [InlineData("closed: done:x done:y open:z", "y")]
    [InlineData("", null)]
    [InlineData("open:a custom:b", null)]
    public void Completion_FirstClosed_ElseLastDone(string statuses, string? expected)
    {
        // For "closed:" p[1] is empty, so that status is null. In the second case the null closed
        // status is passed over and the last done status, y, is chosen.
        var list = statuses.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Split(':'))
            .Select(p => new CUStatus { Type = p[0], Status = p[1].Length == 0 ? null : p[1] });
        Assert.Equal(expected, CUStatus.Completion(list));
    }

    [Fact]
    public void TasksUri_EscapesKeysAndValues_KeepsRepeatedKeys()
    {
        // Page 2, assignee 7, and two space ids holding a space and reserved characters. Bracketed
        // keys are percent-encoded, and each space id repeats the space_ids[] key.
        var uri = ClickUpApi.BuildUri("/team/T1/task", ClickUpApi.TasksQuery(2, 7, ["a b", "x&y=z"]));
        Assert.Equal("https://api.clickup.com/api/v2/team/T1/task?page=2&subtasks=true&include_closed=false&order_by=updated"
                     + "&assignees%5B%5D=7&space_ids%5B%5D=a%20b&space_ids%5B%5D=x%26y%3Dz", uri.AbsoluteUri);
        // A path with or without a leading slash joins under the same api/v2 base.
        Assert.Equal("https://api.clickup.com/api/v2/user", ClickUpApi.BuildUri("user").AbsoluteUri);
        // A null assignee leaves out the assignees[] pair entirely.
        Assert.DoesNotContain(ClickUpApi.TasksQuery(0, null), kv => kv.Key == "assignees[]");
    }

    [Theory]
    [InlineData(100, false)]
    [InlineData(99, true)]
    public async Task TasksPage_WithoutLastPageFlag_EndsOnShortPage(int count, bool last)
    {
        // The body has no last-page flag. A full page of 100 means more may follow, and 99 means
        // this page is the last.
        var tasks = string.Join(',', Enumerable.Range(0, count).Select(i => $$"""{"id":"x{{i}}","name":"n"}"""));
        var (page, lastPage) = await Canned(HttpStatusCode.OK, $$"""{"tasks":[{{tasks}}]}""").TasksAsync("T1", Me, null, 0);
        Assert.Equal((count, last), (page.Count, lastPage));
    }

    // -- errores HTTP ---------------------------------------------------------------------------

    [Theory]
    [InlineData(429, "{}", ClickUpErrorKind.RateLimited)]
    [InlineData(200, "null", ClickUpErrorKind.Decoding)]
    [InlineData(200, """{"teams":[{"id":true,"name":"x"}]}""", ClickUpErrorKind.Decoding)]
    [InlineData(200, """{"teams":[{"id":"1"}]}""", ClickUpErrorKind.Decoding)]
    public async Task Errors_MapToKinds(int code, string body, ClickUpErrorKind kind)
    {
        // 429 becomes RateLimited. A JSON null body, a team id of the wrong type and a team
        // without a name all become Decoding.
        var err = await Assert.ThrowsAsync<ClickUpException>(() => Canned((HttpStatusCode)code, body).TeamsAsync());
        Assert.Equal(kind, err.Kind);
    }

    [Fact]
    public async Task Errors_OtherStatus_IsHttpWithTruncatedBody()
    {
        // A 502 with a 500-character body: the kind is Http, StatusCode keeps 502, and Detail is
        // cut to 200 characters.
        var err = await Assert.ThrowsAsync<ClickUpException>(() => Canned(HttpStatusCode.BadGateway, new string('x', 500)).TeamsAsync());
        Assert.Equal((ClickUpErrorKind.Http, 502, 200), (err.Kind, err.StatusCode, err.Detail.Length));
    }

    [Fact]
    public async Task Errors_TransportFailure_IsNetwork()
    {
        // Every request throws HttpRequestException, like a lost connection. It must reach the
        // caller as a Network error rather than as the raw exception.
        var api = new ClickUpApi(Token, new HttpClient(new Fixed(_ => throw new HttpRequestException("sin red"))));
        var err = await Assert.ThrowsAsync<ClickUpException>(() => api.TeamsAsync());
        Assert.Equal(ClickUpErrorKind.Network, err.Kind);
    }

    /// <summary>A client whose every call gets the same status and body, to feed malformed answers.</summary>
    private static ClickUpApi Canned(HttpStatusCode code, string body) =>
        new(Token, new HttpClient(new Fixed(_ => new HttpResponseMessage(code) { Content = new StringContent(body) })));

    /// <summary>
    /// Handler behind Canned and the network test. Every request goes to the reply delegate, and a
    /// throwing delegate throws out of SendAsync directly.
    /// </summary>
    private sealed class Fixed(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(reply(request));
    }
}
