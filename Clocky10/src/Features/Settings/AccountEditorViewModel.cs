using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Clocky10.Core;
using Clocky10.Support;

namespace Clocky10.Features.Settings;

/// <summary>
/// El formulario de UN entorno.
/// </summary>
public sealed partial class AccountEditorViewModel : ObservableObject, IDisposable {
    private readonly AppEnvironment _env;
    private readonly ConfirmAsync _confirm;
    private bool _disposed;
    private bool _settingName;

    /// <summary>La limpieza del PasswordBox, que es ajena al modelo.</summary>
    public event Action? ClearTokenRequested;

    /// <summary>
    /// The account is looked up by id on every read, so the form needs no reload when the store
    /// changes. Loading teams and spaces starts here and is not awaited.
    /// </summary>
    public AccountEditorViewModel(AppEnvironment env, string accountId, ConfirmAsync confirm) {
        _env = env;
        _confirm = confirm;
        AccountId = accountId;
        for (var i = 0; i < Design.AccountPalette.Count; i++) {
            Colors.Add(new ColorDot(i, Design.Brush(Design.AccountPalette[i], 1)));
        }
        // This sets the field, not the property, so OnNameChanged does not run and write the same
        // name back.
        _name = Account?.Name ?? "";
        Refresh();
        UiThread.Forget(LoadAsync(), "cargar entorno");
    }

    /// <summary>El entorno que edita este formulario. La identidad no cambia nunca.</summary>
    public string AccountId { get; }

    /// <summary>
    /// This is null once the account has been removed, and every member checks for that.
    /// </summary>
    private ClickUpAccount? Account => _env.Accounts.Accounts.FirstOrDefault(a => a.Id == AccountId);

    /// <summary>Pone el nombre sin eco al editor o la persistencia encadenada reaparece.</summary>
    private void SetNameSilently(string name) {
        // The finally resets the flag even if a change handler throws, so later edits are still
        // saved.
        _settingName = true;
        try { Name = name; } finally { _settingName = false; }
    }

    /// <summary>Título de la cabecera de sección: el nombre del entorno.</summary>
    public string SectionTitle => Account?.Name is { Length: > 0 } name ? name : "Entorno";

    // ---- Nombre ---------------------------------------------------------------

    [ObservableProperty] private string _name;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TokenHint), nameof(HasTokenHint), nameof(TokenHintIsWarning))]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private string _token = "";

    /// <summary>
    /// An empty token shows no hint. A token pasted with the prefix shows its length, e.g. 40
    /// characters gives «Token pegado (40 caracteres)».
    /// </summary>
    public bool HasTokenHint => Token.Length > 0;
    public bool TokenHintIsWarning => Token.Length > 0 && !Token.StartsWith("pk_", StringComparison.Ordinal);
    public string TokenHint => Token.StartsWith("pk_", StringComparison.Ordinal)
        ? $"Token pegado ({Token.Length} caracteres)"
        : "El token suele empezar por «pk_». Revisa que sea el correcto.";

    /// <summary>
    /// Blank or whitespace-only input leaves the stored name as it was. The name is trimmed, and an
    /// unchanged name writes nothing.
    /// </summary>
    partial void OnNameChanged(string value) {
        if (_settingName) return;
        var clean = value.Trim();
        if (clean.Length == 0 || Account is not { } current || clean == current.Name) return;
        _env.Accounts.Update(current with { Name = clean });
    }

    // ---- Color ----------------------------------------------------------------

    /// <summary>Los colores de la paleta de cuentas.</summary>
    public ObservableCollection<ColorDot> Colors { get; } = [];

    [RelayCommand]
    private void SetColor(ColorDot? dot) {
        // A null dot or the colour already chosen is a no-op.
        if (dot is null || Account is not { } current || current.ColorIndex == dot.Index) return;
        _env.Accounts.Update(current with { ColorIndex = dot.Index });
    }

    // ---- Activo ---------------------------------------------------------------

    public bool CanMakeActive => Account is not null && AccountId != _env.Accounts.Active?.Id;

    [RelayCommand]
    private void MakeActive() => _env.Accounts.SetActive(AccountId);

    // ---- Conexión -------------------------------------------------------------

    public bool IsConnected => Account?.TeamId is not null && _hasToken;
    public bool IsDisconnected => !IsConnected;
    public string ConnectedTitle => $"Conectado como {Account?.UserName ?? "—"}";
    public string ConnectedSubtitle => Account?.TeamName ?? "";

    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private bool _isConnecting;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _loadingSpaces;
    /// <summary>
    /// This caches whether the store holds a token. IsConnected needs both this and a team, and it
    /// is only updated in Refresh, ConnectAsync and Disconnect.
    /// </summary>
    private bool _hasToken;

    [RelayCommand]
    private void Paste() {
        try {
            // Non-text clipboard content leaves Token as it was.
            if (Clipboard.ContainsText()) Token = Clipboard.GetText().Trim();
        } catch (System.Runtime.InteropServices.COMException) {
            // el portapapeles puede estar ocupado por otra aplicación
        }
    }

    /// <summary>
    /// A whitespace-only token cannot connect. IsConnecting blocks a second attempt while one is
    /// running.
    /// </summary>
    private bool CanConnect => Token.Trim().Length > 0 && !IsConnecting;

    [RelayCommand(CanExecute = nameof(CanConnect))]
    private async Task ConnectAsync() {
        if (!CanConnect) return;
        IsConnecting = true;
        Error = null;
        try {
            var clean = Token.Trim();
            // Both calls must succeed before anything is stored. On any failure only Error is set.
            var api = new ClickUpApi(clean);
            var user = await api.CurrentUserAsync();
            var teams = await api.TeamsAsync();
            // The awaits may outlast the form or the account. In that case the token is not
            // stored.
            if (_disposed || Account is not { } account) return;

            // The token goes into the store before SelectTeam, which reads it back to load spaces.
            // UserName falls back to Email.
            _env.Accounts.SetToken(clean, account);
            account = account with { UserId = user.Id, UserName = user.Username ?? user.Email };
            _env.Accounts.Update(account);
            _hasToken = true;
            SetTeams(teams.Select(t => new TeamChoice(t.Id.Value, t.Name)).ToList());

            // Un workspace solo no se elige: se conecta solo.
            if (teams.Count == 1 || account.TeamId is null) {
                // With no team stored yet, the first workspace is taken even if there are several.
                // An empty list only signals the connection change.
                if (_loadedTeams.FirstOrDefault() is { } first) SelectTeam(first);
                // El token ya está dentro: el repositorio registra la cuenta y la sincroniza.
                // Sin esto, conectar por primera vez (segunda cuenta en adelante) no importa nada.
                else _env.ClickUpConnectionChanged();
            } else _env.ClickUpConnectionChanged();

            Token = "";                 // el texto desaparece: vive en la credencial
            ClearTokenRequested?.Invoke();
            Refresh();
        } catch (Exception e) {
            // The message is shown, and the finally re-enables Connect.
            Error = e.Message;
        } finally {
            IsConnecting = false;
        }
    }

    private List<TeamChoice> _loadedTeams = [];

    private void SelectTeam(TeamChoice team) {
        if (Account is not { } account) return;
        var changed = account.TeamId != team.Id;
        account = account with {
            TeamId = team.Id,
            TeamName = team.Name,
            // Los espacios vividos en otro equipo no existen aquí.
            SpaceIds = changed ? [] : account.SpaceIds,
        };
        // La cabecera y el botón Entorno ya no dicen «por conectar».
        if (account.Name.StartsWith("Entorno ", StringComparison.Ordinal) || account.Name == "ClickUp") {
            // This is silent so OnNameChanged does not write a separate update from the stored
            // account before the combined update below.
            account = account with { Name = team.Name };
            SetNameSilently(team.Name);
        }
        _env.Accounts.Update(account);
        _env.ClickUpConnectionChanged();
        // Rebuilt so the «Elige un workspace» entry disappears now that a team is set.
        SetTeams(_loadedTeams);
        Refresh();
        // Spaces only load when a token is stored.
        if (_env.Accounts.Token(account) is { Length: > 0 } t)
            UiThread.Forget(LoadSpacesAsync(new ClickUpApi(t)), "cargar espacios");
    }

    [RelayCommand]
    private void Disconnect() {
        if (Account is not { } account) return;                    // «Borrar» puede adelantarse
        // Name, colour and OnlyMyTasks are kept. Only the token, team and spaces are cleared.
        _env.Accounts.SetToken(null, account);
        _env.Accounts.Update(account with { TeamId = null, TeamName = null, SpaceIds = [] });
        _hasToken = false;
        Token = "";
        ClearTokenRequested?.Invoke();
        SetTeams([]);
        Spaces.Clear();
        _env.ClickUpConnectionChanged();
        Refresh();
    }

    // ---- Workspace + espacios (sólo conectado) --------------------------------

    /// <summary>Si hay varios workspaces se muestra el combo; con uno solo no estorba.</summary>
    public bool ShowWorkspacePicker => _loadedTeams.Count > 1;

    public string SelectedTeamId {
        // An empty string matches the placeholder entry's Id, so the combo shows it while no team
        // is set.
        get => Account?.TeamId ?? "";
        set {
            // Picking the placeholder, the current team or an unknown id does nothing.
            if (string.IsNullOrEmpty(value) || value == Account?.TeamId) return;
            if (_loadedTeams.FirstOrDefault(t => t.Id == value) is { } team) SelectTeam(team);
        }
    }

    public ObservableCollection<TeamChoice> Teams { get; } = [];

    private void SetTeams(List<TeamChoice> teams) {
        _loadedTeams = teams;
        Teams.Clear();
        // The placeholder appears only while no team is stored and there is something to choose.
        if (Account?.TeamId is null && teams.Count > 0) Teams.Add(new TeamChoice("", "Elige un workspace"));
        foreach (var t in teams) Teams.Add(t);
        OnPropertyChanged(nameof(ShowWorkspacePicker));
        OnPropertyChanged(nameof(SelectedTeamId));
    }

    // ---- Espacios que sincroniza ----------------------------------------------

    public ObservableCollection<SpaceToggle> Spaces { get; } = [];

    /// <summary>Todos es el valor por defecto y no un conjunto de marcas exhaustivo.</summary>
    public bool AllSpaces {
        // An empty list means every space, and a missing account reads as all.
        get => Account?.SpaceIds.Count is null or 0;
        set {
            if (value == AllSpaces) return;
            // Raised again so the checkbox snaps back to checked while spaces are still loading.
            if (!value && Spaces.Count == 0) { OnPropertyChanged(nameof(AllSpaces)); return; }  // aún cargando
            // Turning "all" off ticks every loaded space, so the synced set stays the same until
            // the user unticks one.
            SetSpaces(value ? [] : Spaces.Select(s => s.Id).ToList());
        }
    }

    public bool ShowSpaceList => !AllSpaces;

    private void OnSpaceToggled(SpaceToggle space, bool on) {
        if (Account is not { } account) return;
        // Removing before adding keeps the id from being listed twice. Unticking the last space
        // leaves an empty list, which reads as all spaces.
        var ids = account.SpaceIds.Where(id => id != space.Id).ToList();
        if (on) ids.Add(space.Id);
        SetSpaces(ids);
    }

    private void SetSpaces(IReadOnlyList<string> ids) {
        if (Account is not { } account) return;
        _env.Accounts.Update(account with { SpaceIds = ids });
        _env.ClickUpConnectionChanged();
        Refresh();
    }

    // ---- Qué se registra ------------------------------------------------------

    /// <summary>Por defecto sólo las tareas a mi nombre: si no, el registro se vuelve
    /// ilegible en cuanto alguien comparte el workspace.</summary>
    public bool OnlyMyTasks {
        // A missing account reads as true.
        get => Account?.OnlyMyTasks ?? true;
        set {
            if (Account is not { } account || account.OnlyMyTasks == value) return;
            _env.Accounts.Update(account with { OnlyMyTasks = value });
            _env.ClickUpConnectionChanged();
            OnPropertyChanged(nameof(OnlyMyTasks));
        }
    }

    // ---- Conexión (refrescar, datos locales, borrar) ---------------------------

    /// <summary>Lo que ya está bajado de esta cuenta.</summary>
    public string TaskCountText {
        get {
            if (Account is not { } account) return "";
            return $"{_env.Repo.TaskCount(account)} tareas · {_env.Repo.ProjectCount(account)} listas";
        }
    }

    public bool IsRefreshingAccount => Account is { } a && _env.Repo.IsRefreshingAccount(a);
    public string? RepoError => Account is { } account ? _env.Repo.Error(account) : null;

    [RelayCommand]
    private void RefreshTasks() {
        // The counts are read now, before the refresh completes. Later values depend on
        // RefreshCounts being called again.
        if (Account is { } account) UiThread.Forget(_env.Repo.RefreshAsync(account), "actualizar entorno");
        RefreshCounts();
    }

    [RelayCommand]
    private async Task DeleteAsync() {
        if (Account is not { } account) return;
        // Cancelling the dialog leaves everything as it was.
        if (!await _confirm($"¿Eliminar «{account.Name}»?",
                "Se olvida su conexión y su token. Tus registros de tiempo se conservan.", "Eliminar")) return;
        if (_disposed) return;                 // el formulario pudo cerrarse mientras tanto
        _env.Accounts.Remove(account.Id);
        _env.ClickUpConnectionChanged();
    }

    // ---- Carga ----------------------------------------------------------------

    private async Task LoadAsync() {
        // Nothing is fetched until a team and a token are stored.
        if (Account is not { TeamId: not null } account || _env.Accounts.Token(account) is not { Length: > 0 } token) return;
        var api = new ClickUpApi(token);

        try {
            var teams = await api.TeamsAsync();
            if (_disposed) return;
            SetTeams(teams.Select(t => new TeamChoice(t.Id.Value, t.Name)).ToList());
        } catch (Exception ex) { ActivityLog.Write($"ajustes: workspaces → ERROR {ex.Message}"); }
        // Runs even if the team list failed, since it needs only the stored team id.
        await LoadSpacesAsync(api);
    }

    private async Task LoadSpacesAsync(ClickUpApi api) {
        // Llega desde SelectTeam/LoadAsync: el teamId puede haber cambiado mientras la
        // petición iba, y pintar los espacios del equipo viejo deja los toggles desfasados.
        if (Account?.TeamId is not { } teamId) return;
        LoadingSpaces = true;
        try {
            var spaces = await api.SpacesAsync(teamId);
            if (_disposed || Account?.TeamId != teamId) return;
            // Read after the await, so ticks made meanwhile are honoured.
            var chosen = Account?.SpaceIds ?? [];
            // Reemplazar la lista siempre, no sólo añadir.
            Spaces.Clear();
            foreach (var s in spaces)
                Spaces.Add(new SpaceToggle(s.Id.Value, s.Name, chosen.Contains(s.Id.Value), OnSpaceToggled));
        } catch (Exception ex) { ActivityLog.Write($"ajustes: espacios → ERROR {ex.Message}"); } finally { LoadingSpaces = false; }
    }

    // ---- Sincronía con el store -----------------------------------------------

    /// <summary>Repinta a partir del store: otro formulario o la sidebar han cambiado una cuenta.</summary>
    public void Refresh() {
        // A removed account leaves the form as it was.
        if (Account is not { } account) return;
        _hasToken = _env.Accounts.Token(account) is { Length: > 0 };
        // Exactly one dot is selected when ColorIndex is within the palette.
        foreach (var dot in Colors) dot.IsSelected = dot.Index == account.ColorIndex;
        foreach (var space in Spaces) space.Sync(account.SpaceIds.Contains(space.Id));
        OnPropertyChanged(nameof(SectionTitle));
        OnPropertyChanged(nameof(CanMakeActive));
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(IsDisconnected));
        OnPropertyChanged(nameof(ConnectedTitle));
        OnPropertyChanged(nameof(ConnectedSubtitle));
        OnPropertyChanged(nameof(SelectedTeamId));
        OnPropertyChanged(nameof(AllSpaces));
        OnPropertyChanged(nameof(ShowSpaceList));
        OnPropertyChanged(nameof(OnlyMyTasks));
        RefreshCounts();
    }

    public void RefreshCounts() {
        OnPropertyChanged(nameof(TaskCountText));
        OnPropertyChanged(nameof(IsRefreshingAccount));
        OnPropertyChanged(nameof(RepoError));
    }

    /// <summary>
    /// Only sets the flag. Pending loads, connects and deletes check it after their awaits and drop
    /// their results.
    /// </summary>
    public void Dispose() { _disposed = true; }
}
