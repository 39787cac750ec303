using System.Globalization;
using System.IO;
using System.Windows.Threading;
using Clocky10.Core;
using Clocky10.Support;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Clocky10.Services;

/// <summary>
/// <para>Owns the task and project lists of every connected account, in memory.</para>
///
/// <para>
/// <b>Only the active account drives the UI.</b> Every account keeps its own cache, but
/// <see cref="Tasks"/> and <see cref="Projects"/> always describe the active one – switching
/// accounts must never leave the last tab showing the previous workspace's tasks. Cross-
/// account behaviour (<see cref="AllTasks"/>, per-row accounts) is still served from the cache.
/// </para>
/// </summary>
public sealed class TaskRepository : ObservableObject
{
    /// <summary>
    /// Period of the background refresh of every account.
    /// </summary>
    static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(10);

    readonly AppSettings _settings;
    readonly string _directory;
    readonly JsonFile<List<TaskRef>> _localTasksFile;
    readonly JsonFile<Dictionary<string, DateTimeOffset>> _completedFile;
    readonly DispatcherTimer _refreshTimer;

    // Per-account caches (keyed by account id).
    readonly Dictionary<string, List<TaskRef>> _remoteTasks = [];
    readonly Dictionary<string, List<ProjectList>> _remoteProjects = [];
    readonly Dictionary<string, DateTimeOffset> _refreshedAt = [];
    readonly HashSet<string> _refreshing = [];
    readonly Dictionary<string, string> _errors = [];

    /// <summary>Providers keyed by <em>account</em> id, so a domain change swaps the client.</summary>
    Dictionary<string, ClickUpProvider> _providers = [];

    List<TaskRef> _localTasks;
    Dictionary<string, DateTimeOffset> _completedAt;

    // The active account's view. Rebuilt – never mutated – on every publish so a collection
    // binding that is still releasing the previous one can't observe it changing underneath.
    IReadOnlyList<TaskRef> _tasks = [];
    IReadOnlyList<ProjectList> _projects = [];
    bool _isRefreshing;
    string? _lastError;

    public AccountStore Accounts { get; }

    /// <summary>
    /// Tasks of the active account, remote ones first, then local ones. Subscribe to
    /// <see cref="ObservableObject.PropertyChanged"/>, not <c>CollectionChanged</c>.
    /// </summary>
    public IReadOnlyList<TaskRef> Tasks
    {
        get => _tasks;
        private set => SetProperty(ref _tasks, value);
    }

    /// <summary>
    /// Projects of the active account, in natural order ("List 2" → "List 10").
    /// </summary>
    public IReadOnlyList<ProjectList> Projects
    {
        get => _projects;
        private set => SetProperty(ref _projects, value);
    }

    public bool IsRefreshing
    {
        get => _isRefreshing;
        private set => SetProperty(ref _isRefreshing, value);
    }
    public string? LastError
    {
        get => _lastError;
        private set => SetProperty(ref _lastError, value);
    }

    /// <summary>Completion instants by task id, so the "Completed" group can persist ~1 month.</summary>
    public IReadOnlyDictionary<string, DateTimeOffset> CompletedAt => _completedAt;

    public IReadOnlyDictionary<string, ClickUpProvider> Providers => _providers;

    /// <summary>Whether the <em>active</em> account has a usable connection.</summary>
    public bool IsConnected => Accounts.Active is { } a && _providers.ContainsKey(a.Id);

    /// <summary>
    /// When the active account last synced. Per-account – refreshing one must not hide
    /// another's stale data.
    /// </summary>
    public DateTimeOffset? LastRefresh =>
        Accounts.Active is { } a && _refreshedAt.TryGetValue(a.Id, out var t) ? t : null;

    // ---------- accounts -------------------------------------------------

    public TaskRepository(AppSettings settings, AccountStore accounts, string? directory = null)
    {
        _settings = settings;
        Accounts = accounts;
        _directory = directory ?? AppPaths.SupportDirectory;
        _localTasksFile = new JsonFile<List<TaskRef>>(Path.Combine(_directory, "local-tasks.json"));
        _completedFile = new JsonFile<Dictionary<string, DateTimeOffset>>(
            Path.Combine(_directory, "completed.json"));
        _localTasks = _localTasksFile.Load() ?? [];
        // Completions older than 45 days are dropped at load, and the smaller set is written back
        // on the next save. For example, a task completed 50 days ago disappears from CompletedAt
        // after a restart.
        var cutoff = DateTimeOffset.Now.AddDays(-45);
        _completedAt = (_completedFile.Load() ?? [])
            .Where(kv => kv.Value > cutoff)
            .ToDictionary(kv => kv.Key, kv => kv.Value);

        foreach (var a in accounts.Accounts) LoadCache(a);
        RebuildProviders();
        PublishActive();

        accounts.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(AccountStore.ActiveId)) return;
            PublishActive();

            // Refresh the newly active account when its data is older than two minutes.
            if (LastRefresh is not { } last || DateTimeOffset.Now - last > TimeSpan.FromMinutes(2))
                UiThread.Forget(RefreshAsync(), "refrescar entorno");
        };

        // The caches have no locks. The timer ticks on the dispatcher thread, and the ten-minute
        // cycle relies on refreshes being started from that thread.
        _refreshTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = RefreshInterval };
        _refreshTimer.Tick += (_, _) => UiThread.Forget(RefreshAllAsync(), "refrescar todo");
        _refreshTimer.Start();
    }

    // ---------- building the visible lists -------------------------------

    /// <summary>
    /// Replaces the visible collections from the active account's caches with fresh lists.
    /// </summary>
    void PublishActive()
    {
        // With no active account, only local tasks are shown and the per-account state is cleared.
        if (Accounts.Active is not { } a)
        {
            Tasks = _localTasks.ToList();
            Projects = [];
            LastError = null;
            IsRefreshing = false;
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(LastRefresh));
            return;
        }
        // Remote tasks first, locals appended.
        Tasks = (_remoteTasks.GetValueOrDefault(a.Id) ?? []).Concat(_localTasks).ToList();
        Projects = (_remoteProjects.GetValueOrDefault(a.Id) ?? []).ToList();
        LastError = _errors.GetValueOrDefault(a.Id);
        IsRefreshing = _refreshing.Contains(a.Id);
        // These are computed properties, so their change notices have to be raised by hand.
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(LastRefresh));
    }

    /// <summary>Every cached task of every account plus locals – for tooling that spans accounts.</summary>
    public IReadOnlyList<TaskRef> AllTasks =>
        _remoteTasks.Values.SelectMany(t => t).Concat(_localTasks).ToList();

    /// <summary>Rebuilds API clients after an account is added, removed or changes its domain.</summary>
    public void RebuildProviders()
    {
        // Freshly-connected accounts need their cache read.
        foreach (var a in Accounts.Accounts.Where(a => !_remoteTasks.ContainsKey(a.Id)))
            LoadCache(a);
        var providers = new Dictionary<string, ClickUpProvider>();
        foreach (var a in Accounts.Accounts)
        {
            // Accounts without a team id or token get no provider. For them IsConnected is false
            // and refreshes return at once.
            if (a.TeamId is not { } team) continue;

            var token = Accounts.Token(a);
            if (string.IsNullOrEmpty(token)) continue;
            providers[a.Id] = new ClickUpProvider(
                new ClickUpApi(token), a.Id, team, a.UserId,
                a.OnlyMyTasks, a.SpaceIds);
        }
        _providers = providers;

        // Purge caches of removed accounts.
        var ids = Accounts.Accounts.Select(a => a.Id).ToHashSet();
        // Keys are copied with ToList because removing from a Dictionary while enumerating its
        // keys throws.
        foreach (var k in _remoteTasks.Keys.Where(k => !ids.Contains(k)).ToList()) _remoteTasks.Remove(k);
        foreach (var k in _remoteProjects.Keys.Where(k => !ids.Contains(k)).ToList()) _remoteProjects.Remove(k);

        OnPropertyChanged(nameof(Providers));
        PublishActive();
    }

    // ---------- refresh --------------------------------------------------

    /// <summary>Refreshes the active account's task and project lists.</summary>
    public Task RefreshAsync() =>
        Accounts.Active is { } a ? RefreshAsync(a) : Task.CompletedTask;

    /// <summary>
    /// Refreshes every ready account. Independent caches, so several can be in flight at
    /// once.
    /// </summary>
    public Task RefreshAllAsync() =>
        Task.WhenAll(Accounts.Accounts.ToList().Select(a => RefreshAsync(a)));

    /// <summary>Refreshes one account's caches, in parallel with each other.</summary>
    public async Task RefreshAsync(ClickUpAccount account)
    {
        if (!_providers.TryGetValue(account.Id, out var provider)) return;
        // HashSet.Add returns false while a refresh of this account is running, so a second caller
        // gets an already-completed task back before the first refresh's data arrives.
        if (!_refreshing.Add(account.Id)) return;   // already in flight
        // Publishes straight away so IsRefreshing turns true for the active account before the
        // fetches start.
        PublishActive();
        try
        {
            var projectsTask = provider.FetchProjectsAsync();
            var tasksTask = provider.FetchTasksAsync();
            // Both fetches are started before awaiting, so they run concurrently. If either one
            // fails, neither cache is replaced, and the last good lists stay visible alongside the
            // error.
            await Task.WhenAll(projectsTask, tasksTask);

            var level = _settings.ClientLevel;
            _remoteProjects[account.Id] =
                [.. (await projectsTask).OrderBy(p => p.DisplayName(level), NaturalComparer.Instance)
                                        .Select(p => p with { AccountId = account.Id })];
            _remoteTasks[account.Id] = [.. (await tasksTask).Select(t => t with { AccountId = account.Id })];
            _refreshedAt[account.Id] = DateTimeOffset.Now;
            _errors.Remove(account.Id);
            SaveCache(account);
        }
        catch (Exception ex) { _errors[account.Id] = ex.Message; }
        finally
        {
            // Cleared on success and on failure alike. A flag left behind would make every later
            // refresh of this account return early.
            _refreshing.Remove(account.Id);
            PublishActive();
        }
    }

    // ---------- search ---------------------------------------------------

    public IReadOnlyList<TaskRef> Search(string query, IReadOnlyList<string> recentIds) =>
        TaskSearch.Search(query, Tasks, _settings.ClientLevel, recentIds);

    // ---------- create ---------------------------------------------------

    /// <summary>
    /// Creates a task in the chosen list – of the account that owns the list, which is <em>not</em>
    /// necessarily the active one. Without a list (a brand-new account) or without connection it
    /// falls back to a purely local task.
    /// </summary>
    public async Task<TaskRef> CreateTaskAsync(string name, ProjectList? list)
    {
        var trimmed = name.Trim();
        // Remembered even when the task ends up local or the remote create throws.
        if (list is not null) _settings.LastUsedListId = list.Id;

        if (list is not null &&
            Accounts.Account(list.AccountId ?? Accounts.Active?.Id) is { } account &&
            _providers.TryGetValue(account.Id, out var provider))
        {
            var created = await provider.CreateTaskAsync(trimmed, list) with { AccountId = account.Id };
            Remember(created);
            return created;
        }

        var local = new TaskRef
        {
            Id = "local-" + Guid.NewGuid().ToString().ToUpperInvariant(),
            Name = trimmed, Source = TaskSource.Local,
            Location = list?.Location ?? TaskLocation.None,
            UpdatedAt = DateTimeOffset.Now,
        };
        // The list is replaced rather than added to, so a list handed out earlier never changes
        // under its holder.
        _localTasks = [.. _localTasks, local];
        _localTasksFile.Save(_localTasks);
        PublishActive();
        return local;
    }

    /// <summary>
    /// Asks ClickUp about a task just typed in the picker.
    ///
    /// <para>
    /// Returns the fresh task when it is open upstream, or <c>null</c> when it is done, not a
    /// ClickUp task, or the lookup fails.
    /// </para>
    /// </summary>
    public async Task<TaskRef?> CheckReopenedAsync(TaskRef task)
    {
        if (task.Source != TaskSource.ClickUp || Provider(task.AccountId) is not { } provider) return null;
        TaskRef fresh;
        try { fresh = await provider.FetchTaskAsync(task.Id); }
        catch (Exception) { return null; }   // best-effort
        if (fresh.IsDone) return null;
        // When the single-task fetch comes back without a space name, the location the picker
        // already knew is kept.
        if (fresh.Location.SpaceName is null) fresh = fresh with { Location = task.Location };
        Remember(fresh);
        return fresh;
    }

    /// <summary>
    /// Completes a task and records when it was completed.
    /// </summary>
    public async Task<TaskRef> CompleteAsync(TaskRef task)
    {
        TaskRef completed;

        if (task.Source == TaskSource.ClickUp)
        {
            // Complete in the task's own workspace – it may live in another account.
            var provider = Provider(task.AccountId) ?? throw ClickUpException.Unauthorized();
            completed = await provider.CompleteTaskAsync(task);
            // When the provider returns no status type, it is set to "closed" so the task reads as
            // closed locally.
            if (completed.StatusType is null)
                completed = completed with { StatusType = "closed" };
            Remember(completed);
        }
        else
        {
            // A local task has no workspace to close – mark it done locally.
            completed = task with { StatusType = "closed", Status = "completada" };
            var i = _localTasks.FindIndex(t => t.Id == task.Id);
            // An unknown local id saves nothing, but the completion is still recorded below.
            if (i >= 0)
            {
                _localTasks = [.. _localTasks];
                _localTasks[i] = completed;
                _localTasksFile.Save(_localTasks);
            }
            PublishActive();
        }

        // Copied rather than mutated, so a dictionary obtained earlier from CompletedAt stays as
        // it was. Completing the same id again overwrites its instant.
        _completedAt = new Dictionary<string, DateTimeOffset>(_completedAt) { [task.Id] = DateTimeOffset.Now };
        _completedFile.Save(_completedAt);
        OnPropertyChanged(nameof(CompletedAt));
        return completed;
    }

    // ---------- helpers --------------------------------------------------

    /// <summary>Inserts or replaces a task in its owning account's cache and republishes.</summary>
    public void Remember(TaskRef task)
    {
        // Tasks that are not ClickUp tasks, or whose account is unknown, are ignored.
        if (task.Source != TaskSource.ClickUp || Accounts.Account(task.AccountId) is not { } account) return;
        var stamped = task with { AccountId = account.Id };
        var list = new List<TaskRef>(_remoteTasks.GetValueOrDefault(account.Id) ?? []);
        var i = list.FindIndex(t => t.Id == stamped.Id);
        if (i >= 0) list[i] = stamped;
        else list.Insert(0, stamped);
        _remoteTasks[account.Id] = list;
        SaveCache(account);
        PublishActive();
    }

    /// <summary>The project a task is filed in, among the active account's projects.</summary>
    public ProjectList? Project(TaskRef? task)
    {
        // Looks only at the active account's projects, so a task from another account yields null.
        if (task?.Location.ListId is not { } id) return null;
        return Projects.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>The provider of the account with this id, if it is connected.</summary>
    public ClickUpProvider? Provider(string? accountId) =>
        Accounts.Account(accountId) is { } a && _providers.TryGetValue(a.Id, out var p) ? p : null;

    /// <summary>How many tasks an account has loaded (for the connect screen's counters).</summary>
    public int TaskCount(ClickUpAccount account) =>
        _remoteTasks.TryGetValue(account.Id, out var l) ? l.Count : 0;
    public int ProjectCount(ClickUpAccount account) =>
        _remoteProjects.TryGetValue(account.Id, out var l) ? l.Count : 0;
    public string? Error(ClickUpAccount account) => _errors.GetValueOrDefault(account.Id);
    public bool IsRefreshingAccount(ClickUpAccount account) => _refreshing.Contains(account.Id);

    public ProjectList? DefaultProject
    {
        get
        {
            var id = _settings.LastUsedListId;
            // Falls back to the first project when the last-used list is gone, and to null when
            // there are no projects.
            return (id is not null ? Projects.FirstOrDefault(p => p.Id == id) : null)
                ?? Projects.FirstOrDefault();
        }
    }

    // ---------- persistence ---------------------------------------------

    JsonFile<List<TaskRef>> TasksFile(ClickUpAccount a) =>
        new(Path.Combine(_directory, $"tasks-{a.Id}.json"));
    JsonFile<List<ProjectList>> ProjectsFile(ClickUpAccount a) =>
        new(Path.Combine(_directory, $"projects-{a.Id}.json"));

    void LoadCache(ClickUpAccount a)
    {
        // AccountId is stamped again on load, so cached entries always match the file they came
        // from.
        _remoteTasks[a.Id] = [.. (TasksFile(a).Load() ?? []).Select(t => t with { AccountId = a.Id })];
        _remoteProjects[a.Id] = [.. (ProjectsFile(a).Load() ?? []).Select(p => p with { AccountId = a.Id })];
    }

    void SaveCache(ClickUpAccount a)
    {
        TasksFile(a).Save(_remoteTasks.GetValueOrDefault(a.Id) ?? []);
        ProjectsFile(a).Save(_remoteProjects.GetValueOrDefault(a.Id) ?? []);
    }
}

/// <summary>Sorts tracking codes and list names the way a human reads them: "SHP-95" before "SHP-104".</summary>
internal sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    // A runtime that rejects NumericOrdering throws on the first compare. Fall
    // back rather than failing the first sort outright.
    static readonly CompareOptions Options = Probe();

    /// <summary>
    /// Runs once, at type initialisation. The options chosen here apply for the life of the
    /// process.
    /// </summary>
    static CompareOptions Probe()
    {
        try
        {
            CultureInfo.CurrentCulture.CompareInfo.Compare("a2", "a10", CompareOptions.IgnoreCase | CompareOptions.NumericOrdering);
            return CompareOptions.IgnoreCase | CompareOptions.NumericOrdering;
        }
        catch (ArgumentException) { return CompareOptions.IgnoreCase; }
    }

    /// <summary>
    /// The culture is read at each compare, but the options come from the one-time probe.
    /// </summary>
    public int Compare(string? x, string? y) =>
        CultureInfo.CurrentCulture.CompareInfo.Compare(x, y, Options);
}
