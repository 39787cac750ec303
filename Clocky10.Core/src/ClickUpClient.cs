/*
 * Calls ClickUp's v2 REST API with a user token and turns each response into typed records or a
 * ClickUpException. Every public call goes through SendAsync. SendAsync builds the URI with
 * BuildUri, adds the raw token header and any JSON body, applies a per-request timeout and sorts
 * the status code into an error kind. GetAsync and Decode then read the bytes with the shared
 * snake_case JsonOptions. Unless a client is injected, all instances share one static HttpClient.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Clocky10.Core;

/// <summary>Clase de error del cliente de ClickUp.</summary>
public enum ClickUpErrorKind { Unauthorized, RateLimited, Http, Decoding, Network }

/// <summary>Errores del cliente de la API de ClickUp, como valor comprobable en los tests.</summary>
public sealed class ClickUpException : Exception
{
    /// <summary>
    /// Lets callers branch on the failure class without parsing the Spanish message shown to the
    /// user.
    /// </summary>
    public ClickUpErrorKind Kind { get; }
    /// <summary>
    /// Set only by Http(). It stays null for Unauthorized and RateLimited, even though those also
    /// come from status responses.
    /// </summary>
    public int? StatusCode { get; }
    /// <summary>Detalle técnico para el registro, sin el prefijo para el usuario.</summary>
    public string Detail { get; }

    /// <summary>
    /// Private, so every instance comes from the factories below, which pair a user message with
    /// Detail. Unauthorized and RateLimited pass an empty Detail.
    /// </summary>
    private ClickUpException(ClickUpErrorKind kind, string message, string detail,
                             int? statusCode = null, Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
        Detail = detail;
        StatusCode = statusCode;
    }

    public static ClickUpException Unauthorized() =>
        new(ClickUpErrorKind.Unauthorized, "El token de ClickUp no es válido o ha caducado.", "");

    public static ClickUpException RateLimited() =>
        new(ClickUpErrorKind.RateLimited, "ClickUp ha limitado las peticiones. Reintentando en breve.", "");

    /// <summary>
    /// SendAsync has already cut body to at most 200 characters, and it is used both in the message
    /// and as Detail.
    /// </summary>
    public static ClickUpException Http(int code, string body) =>
        new(ClickUpErrorKind.Http, $"ClickUp respondió {code}: {body}", body, code);

    /// <summary>
    /// Raised both for a JSON null result and for wrapped JsonException failures; inner keeps the
    /// original exception when there is one.
    /// </summary>
    public static ClickUpException Decoding(string detail, Exception? inner = null) =>
        new(ClickUpErrorKind.Decoding, $"Respuesta inesperada de ClickUp: {detail}", detail, inner: inner);

    /// <summary>
    /// Covers the per-request timeout and HttpRequestException, but not a cancellation requested by
    /// the caller.
    /// </summary>
    public static ClickUpException Network(string detail, Exception? inner = null) =>
        new(ClickUpErrorKind.Network, $"Sin conexión con ClickUp: {detail}", detail, inner: inner);
}

/// <summary>
/// Cliente de la API v2 de ClickUp con token de usuario.
/// </summary>
public sealed class ClickUpApi
{
    /// <summary>
    /// The trailing slash matters because BuildUri concatenates strings instead of resolving
    /// relative URIs.
    /// </summary>
    public static readonly Uri BaseUri = new("https://api.clickup.com/api/v2/");

    /// <summary>Tiempo máximo de una petición, extremo a extremo con la lectura del cuerpo.</summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    // Un único cliente compartido por todas las instancias. Sin él, cada llamada abre y
    // cierra su propio HttpClient, que no libera los sockets de inmediato y agota los
    // puertos. El tiempo máximo se pone por petición con CancellationTokenSource y
    // CancelAfter, así que el Timeout del HttpClient es infinito.
    private static readonly HttpClient SharedClient = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Built once and frozen by MakeReadOnly, so any later attempt to change it throws. The
    /// snake_case policy maps a property such as LastPage to last_page. The two Respect flags make
    /// a null in a non-nullable property, or a missing constructor parameter, fail as a
    /// JsonException, which Decode reports as Decoding.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            RespectNullableAnnotations = true,
            RespectRequiredConstructorParameters = true
        };
        options.MakeReadOnly(true);
        return options;
    }

    private readonly string _token;
    private readonly HttpClient _http;

    public ClickUpApi(string token, HttpClient? httpClient = null)
    {
        // Trimming keeps pasted whitespace or a trailing newline out of the Authorization header.
        _token = token.Trim();
        // An injected client is used as is and is not disposed here.
        _http = httpClient ?? SharedClient;
    }

    // -- exposición para los tests ----------------------------------------------

    public static Uri BuildUri(string path, IEnumerable<KeyValuePair<string, string>>? query = null)
    {
        // Leading slashes are dropped, so BuildUri("/task/42") and BuildUri("task/42") both give
        // the base URI followed by task/42.
        var full = new StringBuilder(BaseUri.AbsoluteUri).Append(path.TrimStart('/'));
        // The query is enumerated once. Null or empty adds no '?' at all.
        var items = query?.ToList() ?? [];
        if (items.Count > 0)
        {
            // Keys are escaped as well as values, so "assignees[]" is sent as "assignees%5B%5D".
            full.Append('?').AppendJoin('&',
                items.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        }
        return new Uri(full.ToString());
    }

    public static IReadOnlyList<KeyValuePair<string, string>> TasksQuery(
        int page, long? assignee, IEnumerable<string>? spaceIds = null)
    {
        // Fixed filters: include subtasks, exclude closed tasks, order by last update. The
        // invariant culture keeps the page number in plain ASCII digits whatever the locale.
        var query = new List<KeyValuePair<string, string>>
        {
            new("page", page.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new("subtasks", "true"),
            new("include_closed", "false"),
            new("order_by", "updated")
        };
        // A null assignee means no assignee filter.
        if (assignee is { } id)
        {
            query.Add(new("assignees[]", id.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        // Each space id becomes its own repeated "space_ids[]" pair; a null sequence adds none.
        foreach (var spaceId in spaceIds ?? [])
        {
            query.Add(new("space_ids[]", spaceId));
        }
        return query;
    }

    // -- red ----------------------------------------------------------------------

    private async Task<byte[]> SendAsync(
        HttpMethod method,
        string path,
        IEnumerable<KeyValuePair<string, string>>? query = null,
        object? body = null,
        CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(method, BuildUri(path, query));
        // TryAddWithoutValidation puts the token in exactly as given, with no scheme prefix,
        // without the header parser checking its format.
        req.Headers.TryAddWithoutValidation("Authorization", _token);
        if (body != null)
        {
            // Serialized with the serializer's default options rather than JsonOptions. The bodies
            // built here are dictionaries whose keys are already written in the API's form.
            req.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body));
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        else if (method != HttpMethod.Get)
        {
            // Los métodos distintos de GET llevan un cuerpo vacío con su tipo de contenido.
            req.Content = new ByteArrayContent([]);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        // El tiempo máximo se pone aquí y no en el HttpClient: el CancellationToken del
        // llamador sirve para diferenciar un tiempo agotado — Network — de una cancelación.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The same token covers both the send and the body read, so a slow body also counts
        // against the 20 seconds.
        cts.CancelAfter(RequestTimeout);
        byte[] data;
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            data = await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException err) when (!ct.IsCancellationRequested)
        {
            // If the caller's own token fired, the filter is false and the
            // OperationCanceledException propagates unchanged instead of becoming Network.
            throw ClickUpException.Network("se agotó el tiempo de espera.", err);
        }
        catch (HttpRequestException err)
        {
            // Connection-level failures such as DNS or refused connections end here, keeping the
            // library's message as Detail.
            throw ClickUpException.Network(err.Message, err);
        }

        using (response)
        {
            var code = (int)response.StatusCode;
            // Any 2xx returns the raw bytes, even when empty; the caller decides whether and how
            // to decode them.
            if (code is >= 200 and < 300) return data;
            // 401 and 429 are checked before the generic case so callers can react to them
            // separately.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw ClickUpException.Unauthorized();
            }
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                throw ClickUpException.RateLimited();
            }
            var text = Encoding.UTF8.GetString(data);
            // For example, a 500 response with a 1000-character body yields Http(500, first 200
            // characters).
            throw ClickUpException.Http(code, text.Length > 200 ? text[..200] : text);
        }
    }

    private async Task<T> GetAsync<T>(string path, IEnumerable<KeyValuePair<string, string>>? query, CancellationToken ct)
    {
        var data = await SendAsync(HttpMethod.Get, path, query, ct: ct).ConfigureAwait(false);
        return Decode<T>(data);
    }

    internal static T Decode<T>(byte[] data)
    {
        try
        {
            // A literal JSON null gives "respuesta vacía". That ClickUpException is not a
            // JsonException, so it passes straight through the catch below. An empty byte array
            // makes the serializer throw a JsonException, which is caught below.
            return JsonSerializer.Deserialize<T>(data, JsonOptions) ?? throw ClickUpException.Decoding("respuesta vacía");
        }
        catch (JsonException err)
        {
            // Incluye el valor rechazado, para diagnosticar el problema en el registro.
            var message = err.Message;
            // The serializer's message is capped at 300 characters before it goes into the
            // exception.
            throw ClickUpException.Decoding(message.Length > 300 ? message[..300] : message, err);
        }
    }

    /// <summary>Decodifica tolerando errores de decodificación (para respuestas facultativas).</summary>
    private static T? TryDecode<T>(byte[] data) where T : class
    {
        // Because Decode wraps every JsonException, any malformed, empty or null body yields null
        // here instead of throwing.
        try { return Decode<T>(data); }
        catch (ClickUpException) { return null; }
    }

    /// <summary>
    /// For example, 1970-01-01T00:00:01Z becomes 1000.
    /// </summary>
    private static long Millis(DateTimeOffset d) => d.ToUnixTimeMilliseconds();

    // -- usuario y estructura -------------------------------------------------------

    public async Task<CUUser> CurrentUserAsync(CancellationToken ct = default) =>
        (await GetAsync<CUUserResponse>("user", null, ct).ConfigureAwait(false)).User;

    public async Task<IReadOnlyList<CUTeam>> TeamsAsync(CancellationToken ct = default) =>
        (await GetAsync<CUTeamsResponse>("team", null, ct).ConfigureAwait(false)).Teams;

    /// <summary>
    /// Spaces, folders and folderless lists all pass the shared NotArchived query, so archived
    /// items are never requested.
    /// </summary>
    public async Task<IReadOnlyList<CUSpace>> SpacesAsync(string teamId, CancellationToken ct = default) =>
        (await GetAsync<CUSpacesResponse>($"team/{teamId}/space", NotArchived, ct).ConfigureAwait(false)).Spaces;

    public async Task<IReadOnlyList<CUFolder>> FoldersAsync(string spaceId, CancellationToken ct = default) =>
        (await GetAsync<CUFoldersResponse>($"space/{spaceId}/folder", NotArchived, ct).ConfigureAwait(false)).Folders;

    public async Task<IReadOnlyList<CUList>> FolderlessListsAsync(string spaceId, CancellationToken ct = default) =>
        (await GetAsync<CUListsResponse>($"space/{spaceId}/list", NotArchived, ct).ConfigureAwait(false)).Lists;

    private static readonly KeyValuePair<string, string>[] NotArchived =
        [new("archived", "false")];

    /// <summary>
    /// Una página de tareas y si es la última, para recorrerlas enteras.
    /// </summary>
    public async Task<(IReadOnlyList<CUTask> Tasks, bool LastPage)> TasksAsync(
        string teamId, long? assignee, IEnumerable<string>? spaceIds, int page, CancellationToken ct = default)
    {
        // teamId is inserted into the path without escaping.
        var result = await GetAsync<CUTasksResponse>($"team/{teamId}/task", TasksQuery(page, assignee, spaceIds), ct)
            .ConfigureAwait(false);
        // When last_page is absent, a page with fewer than 100 tasks counts as the last. A full
        // page of 100 makes the caller fetch another; if that page is empty, 0 < 100 ends the
        // loop.
        return (result.Tasks, result.LastPage ?? result.Tasks.Count < 100);
    }

    public Task<CUTask> TaskAsync(string id, CancellationToken ct = default) =>
        GetAsync<CUTask>($"task/{id}", null, ct);

    /// <summary>Crea una tarea en una lista, ya asignada al usuario si se indica.</summary>
    public async Task<CUTask> CreateTaskAsync(string listId, string name, long? assignee, CancellationToken ct = default)
    {
        // Assignees are added only when given, as a one-element array: "assignees": [id].
        var body = new Dictionary<string, object> { ["name"] = name };
        if (assignee is { } id)
        {
            body["assignees"] = new[] { id };
        }
        var data = await SendAsync(HttpMethod.Post, $"list/{listId}/task", body: body, ct: ct).ConfigureAwait(false);
        return Decode<CUTask>(data);
    }

    // -- registro de tiempo --------------------------------------------------------

    public async Task<CUTimeEntry?> CurrentTimeEntryAsync(string teamId, long? assignee, CancellationToken ct = default)
    {
        // Uses a single "assignee" key, unlike the "assignees[]" key in TasksQuery. It is omitted
        // when no assignee is given.
        var query = assignee is { } id ? new[] { new KeyValuePair<string, string>("assignee", id.ToString(System.Globalization.CultureInfo.InvariantCulture)) } : null;
        var response = await GetAsync<CUTimeEntryResponse>($"team/{teamId}/time_entries/current", query, ct).ConfigureAwait(false);
        // Data is nullable and returned as it comes.
        return response.Data;
    }

    /// <summary>
    /// Arranca una entrada de tiempo sobre la tarea.
    /// </summary>
    public async Task<CUTimeEntry?> StartTimerAsync(string teamId, string taskId, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object> { ["tid"] = taskId };
        var data = await SendAsync(HttpMethod.Post, $"team/{teamId}/time_entries/start", body: body, ct: ct).ConfigureAwait(false);
        // HTTP errors still throw from SendAsync. A 2xx body that fails to decode yields null even
        // though the timer request succeeded.
        return TryDecode<CUTimeEntryResponse>(data)?.Data;
    }

    /// <summary>Para la entrada en curso y devuelve su id, si la respuesta lo trae.</summary>
    public async Task<string?> StopTimerAsync(string teamId, CancellationToken ct = default)
    {
        // No body is passed, so SendAsync sends empty JSON content because the method is POST.
        var data = await SendAsync(HttpMethod.Post, $"team/{teamId}/time_entries/stop", ct: ct).ConfigureAwait(false);
        // Null when the body fails to decode or lacks data or an id.
        return TryDecode<CUTimeEntryResponse>(data)?.Data?.Id?.Value;
    }

    public async Task UpdateTimeEntryAsync(string teamId, string id, DateTimeOffset start, DateTimeOffset end, CancellationToken ct = default)
    {
        // Start and end are sent as Unix milliseconds.
        var body = new Dictionary<string, object>
        {
            ["start"] = Millis(start),
            ["end"] = Millis(end)
        };
        // The response body is ignored; only a non-2xx status makes this fail.
        await SendAsync(HttpMethod.Put, $"team/{teamId}/time_entries/{id}", body: body, ct: ct).ConfigureAwait(false);
    }

    public async Task DeleteTimeEntryAsync(string teamId, string id, CancellationToken ct = default)
    {
        // Sent with an empty JSON body, like every non-GET call without a body.
        await SendAsync(HttpMethod.Delete, $"team/{teamId}/time_entries/{id}", ct: ct).ConfigureAwait(false);
    }

    // -- estados --------------------------------------------------------------------

    public async Task<IReadOnlyList<CUStatus>> ListStatusesAsync(string listId, CancellationToken ct = default)
    {
        var detail = await GetAsync<CUListDetail>($"list/{listId}", null, ct).ConfigureAwait(false);
        // A list detail without statuses gives an empty list instead of null.
        return detail.Statuses ?? [];
    }

    public async Task<CUTask> SetTaskStatusAsync(string id, string status, CancellationToken ct = default)
    {
        var data = await SendAsync(HttpMethod.Put, $"task/{id}",
                                   body: new Dictionary<string, object> { ["status"] = status }, ct: ct).ConfigureAwait(false);
        // The updated task is decoded strictly, unlike the timer calls.
        return Decode<CUTask>(data);
    }
}
