/*
 * Serves as the view model of the panel. It has a header for the running entry, a task search, a
 * new-task form and a hidden-tasks view, chosen by Mode and HeaderMode. Most properties read the
 * tracker, repository, settings and accounts directly, without caching. Their changes are
 * announced in groups by RefreshHeader and RefreshFooter, called from the change handlers wired in
 * the constructor. PrepareForOpen resets the transient state and calls Refresh, which rebuilds
 * chips, rows, projects, header and footer in that order.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Clocky10.Core;
using Clocky10.Services;
using Clocky10.Support;

namespace Clocky10.Features.Panel;

/// <summary>
/// Modelo de vista del panel: header de tarea en marcha + buscador de tareas.
/// </summary>
public sealed partial class PanelViewModel : ObservableObject
{
    private readonly TimeTracker _tracker;
    private readonly TaskRepository _repo;
    private readonly AppSettings _settings;
    private readonly HiddenTasksService _hidden;
    private readonly AccountStore _accounts;
    private readonly PanelActions _actions;

    /// <summary>
    /// Tells the view which field should take keyboard focus.
    /// </summary>
    public event Action<PanelFocus>? FocusRequested;
    /// <summary>
    /// Asks the view to bring a row into view after account switches or keyboard moves.
    /// </summary>
    public event Action<PanelRow>? ScrollRequested;

    public ObservableCollection<PanelRow> Rows { get; } = new();
    public ObservableCollection<AccountChip> AccountChips { get; } = new();
    public ObservableCollection<ProjectChoice> ProjectChoices { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMainMode), nameof(IsNewTaskMode), nameof(IsHiddenMode))]
    private PanelMode _mode = PanelMode.Main;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsHeaderNormal), nameof(IsConfirmingDiscard), nameof(IsEditingStart))]
    private HeaderMode _headerMode = HeaderMode.Normal;

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private int _selection;

    // MARK: - Editor de inicio

    [ObservableProperty] private DateTimeOffset _draftStart = DateTimeOffset.Now;
    [ObservableProperty] private string _draftText = "";
    [ObservableProperty] private string _draftDurationText = "";
    [ObservableProperty] private string? _trimWarning;
    [ObservableProperty] private string? _removeWarning;

    // MARK: - Ocultas

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowHiddenButton))]
    private object? _hiddenView;

    // MARK: - Nueva tarea

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreate)), NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private string _newTaskName = "";
    [ObservableProperty] private string? _newTaskListId;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreate)), NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private bool _isCreating;
    [ObservableProperty] private string? _createError;

    /// <summary>
    /// Id of the entry the header last showed, so RefreshHeader can tell when the running entry
    /// changes.
    /// </summary>
    private Guid? _headerEntryId;
    /// <summary>
    /// Set while the draft start and the draft text are written to each other, to stop each from
    /// re-triggering the other.
    /// </summary>
    private bool _suppressDraftText;
    /// <summary>
    /// Instant frozen when the start editor opens, used for the range, duration and plan.
    /// </summary>
    private DateTimeOffset _editorNow = DateTimeOffset.Now;

    /// <summary>
    /// The selectable subset of Rows, in display order, which Selection indexes into.
    /// </summary>
    private List<PanelRow> _selectable = [];

    public PanelViewModel(TimeTracker tracker, TaskRepository repo, AppSettings settings,
        HiddenTasksService hidden, AccountStore accounts, PanelActions actions)
    {
        _tracker = tracker;
        _repo = repo;
        _settings = settings;
        _hidden = hidden;
        _accounts = accounts;
        _actions = actions;

        _tracker.PropertyChanged += OnTrackerChanged;
        _repo.PropertyChanged += OnDataChanged;
        _hidden.PropertyChanged += OnDataChanged;
        _accounts.PropertyChanged += OnDataChanged;
        // Only a ClientLevel change is forwarded, with a null sender that OnDataChanged
        // recognises.
        _settings.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AppSettings.ClientLevel)) OnDataChanged(null, e); };
    }

    /// <summary>Mirror de la visibilidad de la ventana.</summary>
    public bool IsOpen { get; set; }

    public bool IsMainMode => Mode == PanelMode.Main;
    public bool IsNewTaskMode => Mode == PanelMode.NewTask;
    public bool IsHiddenMode => Mode == PanelMode.Hidden;

    public bool IsHeaderNormal => HeaderMode == HeaderMode.Normal;
    public bool IsConfirmingDiscard => HeaderMode == HeaderMode.ConfirmDiscard;
    public bool IsEditingStart => HeaderMode == HeaderMode.EditStart;

    /// <summary>
    /// The start-time field gets focus while editing the start. Every other header mode sends focus
    /// back to the search box.
    /// </summary>
    partial void OnHeaderModeChanged(HeaderMode value) =>
        FocusRequested?.Invoke(value == HeaderMode.EditStart ? PanelFocus.StartTime : PanelFocus.Search);

    public string SearchPlaceholder =>
        _accounts.HasSeveral ? $"Buscar o crear en {_accounts.Active?.Name ?? "ClickUp"}…" : "Buscar o crear tarea…";

    public bool HasSeveralAccounts => _accounts.HasSeveral;

    // MARK: - Header

    public bool IsRunning => _tracker.Current is not null;
    public bool IsIdle => !IsRunning;

    public string CurrentTaskName => _tracker.Current?.Task.Name ?? "";
    public string CurrentClientName => _tracker.Current?.Task.Location.ClientName(_settings.ClientLevel) ?? "";

    public Brush CurrentClientBrush =>
        Design.BrushFor(_tracker.Current?.Task.Location.ClientKey(_settings.ClientLevel) ?? "_none");

    public string ElapsedText => DurationFormat.Clock(_tracker.Elapsed);

    public bool CanOpenCurrent => _tracker.Current is { } e && ClickUpLinks.CanOpen(e.Task);

    public string StartText
    {
        get
        {
            if (_tracker.Current is not { } entry) return "";
            var culture = CultureInfo.CurrentCulture;
            var start = entry.Start.ToLocalTime();
            var time = start.ToString("t", culture);
            // A start from another day adds the date. Periods are stripped from the "d MMM" form,
            // since some cultures put one after the abbreviated month.
            return LocalCalendar.Current.IsSameDay(entry.Start, DateTimeOffset.Now)
                ? $"Desde {time}"
                : "Desde " + start.ToString("d MMM", culture).Replace(".", "") + ", " + time;
        }
    }

    public string CompleteTooltip =>
        _tracker.Current?.Task.Source == TaskSource.ClickUp
            ? "Parar el contador y marcar la tarea como completada en ClickUp"
            : "Parar el contador y dar la tarea por completada";

    /// <summary>
    /// Resolved only when there are several accounts and the running task comes from ClickUp.
    /// Otherwise it is null and the account badge is hidden.
    /// </summary>
    private ClickUpAccount? CurrentAccount =>
        _accounts.HasSeveral && _tracker.Current is { } e && e.Task.Source == TaskSource.ClickUp
            ? _accounts.Account(e.Task.AccountId)
            : null;

    public bool ShowCurrentAccount => CurrentAccount is not null;
    public string CurrentAccountName => CurrentAccount?.Name ?? "";
    public Brush CurrentAccountBrush => Design.BrushFor(CurrentAccount);
    public Brush CurrentAccountFill => Design.BrushFor(CurrentAccount, 0.12);

    public string CurrentAccountTooltip => CurrentAccount switch
    {
        null => "",
        var a when a.Id == _accounts.Active?.Id => "Entorno de la tarea en marcha",
        var a => "La tarea en marcha es de otro entorno: " + a.Name,
    };

    public string DiscardQuestion =>
        $"¿Descartar {DurationFormat.Short(_tracker.Elapsed)} sin guardarlos?";

    // MARK: - Búsqueda

    partial void OnQueryChanged(string value)
    {
        // A new query resets the selection to the first row before rebuilding, so the first result
        // is selected.
        Selection = 0;
        RebuildRows();
    }

    public string TodayText => DurationFormat.Short(_tracker.TodayTotal());
    public bool IsRefreshing => _repo.IsRefreshing;
    public string? LastError => _repo.LastError;
    /// <summary>
    /// An error is hidden while a refresh is in progress.
    /// </summary>
    public bool HasError => !_repo.IsRefreshing && _repo.LastError is not null;

    public int HiddenCount => _hidden.Count;
    public bool ShowHiddenButton => HiddenView is not null && _hidden.Count > 0;

    [RelayCommand]
    private void ShowHidden()
    {
        // The hidden view is entered only when a view for it has been supplied.
        if (HiddenView is null) return;
        Mode = PanelMode.Hidden;
    }

    [RelayCommand] private void OpenReports() => _actions.OpenReports();
    [RelayCommand] private void OpenSettings() => _actions.OpenSettings();

    // MARK: - Nueva tarea

    public bool CanCreate => !string.IsNullOrWhiteSpace(NewTaskName) && !IsCreating;

    public bool HasProjects => _repo.Projects.Count > 0;

    public string NoProjectsText => _repo.IsConnected
        ? "Cargando clientes de ClickUp…"
        : "ClickUp no está conectado: se guardará como tarea local.";

    public string NewTaskAccountName => _accounts.Active?.Name ?? "";
    public Brush NewTaskAccountBrush => Design.BrushFor(_accounts.Active);
    public Brush NewTaskAccountFill => Design.BrushFor(_accounts.Active, 0.12);

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync()
    {
        // This check repeats the command's CanExecute for direct calls.
        if (!CanCreate) return;
        // An unset list id, or one no longer among the projects, passes a null target.
        var target = NewTaskListId is { } id ? _repo.Projects.FirstOrDefault(p => p.Id == id) : null;
        // IsCreating disables the command through CanCreate while the request is pending.
        IsCreating = true;
        CreateError = null;
        try
        {
            var task = await _repo.CreateTaskAsync(NewTaskName, target);
            _tracker.Start(task);
            IsCreating = false;
            _actions.Close();
        }
        catch (Exception e)
        {
            IsCreating = false;
            CreateError = e.Message;
        }
    }

    [RelayCommand]
    private void BackToMain()
    {
        Mode = PanelMode.Main;
        FocusRequested?.Invoke(PanelFocus.Search);
    }

    private string? DefaultListId =>
        _repo.Project(_tracker.Current?.Task)?.Id ?? _repo.DefaultProject?.Id;

    public void BeginNewTask(string name)
    {
        NewTaskName = name;
        // ??= keeps a list chosen earlier in the session. SwitchAccount clears it so a list from
        // the previous account is not reused.
        NewTaskListId ??= DefaultListId;
        CreateError = null;
        RefreshProjects();
        Mode = PanelMode.NewTask;
        FocusRequested?.Invoke(PanelFocus.NewTaskName);
    }

    private void RefreshProjects()
    {
        var level = _settings.ClientLevel;
        var selected = NewTaskListId;
        ProjectChoices.Clear();
        foreach (var p in _repo.Projects)
            ProjectChoices.Add(new ProjectChoice(p.Id, p.DisplayName(level)));
        // The setter notifies only when the value changes, so the id is cleared and set again.
        // This way bindings see a change against the rebuilt choices even when the id is the same,
        // while a null selection causes no change.
        NewTaskListId = null;
        NewTaskListId = selected;
        OnPropertyChanged(nameof(HasProjects));
        OnPropertyChanged(nameof(NoProjectsText));
        OnPropertyChanged(nameof(NewTaskAccountName));
        OnPropertyChanged(nameof(NewTaskAccountBrush));
        OnPropertyChanged(nameof(NewTaskAccountFill));
    }

    // MARK: - Apertura

    public void PrepareForOpen(bool newTask)
    {
        // The setter reruns the search only if the query was not already empty, and Refresh below
        // rebuilds the rows anyway.
        Query = "";
        CreateError = null;
        IsCreating = false;
        HeaderMode = HeaderMode.Normal;
        if (newTask)
        {
            NewTaskName = "";
            NewTaskListId = DefaultListId;
        }
        Mode = newTask ? PanelMode.NewTask : PanelMode.Main;
        Refresh();
        // OnSelectionChanged is called directly because the setter does not notify when Selection
        // is already 0.
        Selection = 0;
        OnSelectionChanged(0);
        FocusRequested?.Invoke(newTask ? PanelFocus.NewTaskName : PanelFocus.Search);
    }

    public void DidClose()
    {
        IsOpen = false;
        Mode = PanelMode.Main;
        HeaderMode = HeaderMode.Normal;
    }

    public void Refresh()
    {
        // Accounts are rebuilt first so that the rows, projects and header read the current
        // account state.
        RebuildAccounts();
        RebuildRows();
        RefreshProjects();
        RefreshHeader();
        RefreshFooter();
    }

    private void RefreshHeader()
    {
        var id = _tracker.Current?.Id;
        // A different entry, including a start or a stop, leaves the edit or discard mode, which
        // applied to the previous entry.
        if (id != _headerEntryId)
        {
            _headerEntryId = id;
            if (HeaderMode != HeaderMode.Normal) HeaderMode = HeaderMode.Normal;
        }
        foreach (var p in HeaderProperties) OnPropertyChanged(p);
    }

    private void RefreshFooter()
    {
        OnPropertyChanged(nameof(TodayText));
        OnPropertyChanged(nameof(IsRefreshing));
        OnPropertyChanged(nameof(LastError));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(HiddenCount));
        OnPropertyChanged(nameof(ShowHiddenButton));
    }

    /// <summary>
    /// Header properties that RefreshHeader announces together, because each one reads the running
    /// entry directly.
    /// </summary>
    private static readonly string[] HeaderProperties =
    [
        nameof(IsRunning), nameof(IsIdle), nameof(CurrentTaskName), nameof(CurrentClientName), nameof(CurrentClientBrush),
        nameof(ElapsedText), nameof(StartText), nameof(CanOpenCurrent), nameof(CompleteTooltip),
        nameof(ShowCurrentAccount), nameof(CurrentAccountName), nameof(CurrentAccountBrush), nameof(CurrentAccountFill),
        nameof(CurrentAccountTooltip), nameof(DiscardQuestion),
    ];
}
