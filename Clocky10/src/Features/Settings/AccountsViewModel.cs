/*
 * Builds the Environments panel: a row per account plus an editor for the selected one, both
 * rebuilt from the account store. The constructor subscribes to the PropertyChanged events of four
 * environment services, and Dispose unsubscribes them and disposes the editor, so the owner must
 * call Dispose. Select and Add change the store or the selection and then rebuild directly. Move
 * only changes the store and relies on OnAccountsChanged to rebuild. Sync and tracker changes only
 * re-raise the last-poll and error properties.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;
using Clocky10.Core;
using Clocky10.Services;
using Clocky10.Support;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace Clocky10.Features.Settings;
/// <summary>Una entrada de la lista de entornos.</summary>
public sealed class AccountListItem(
    ClickUpAccount account,
    bool isActive,
    bool isSelected,
    bool connected,
    bool canMoveUp,
    bool canMoveDown)
{
    public string Id => account.Id;
    public string Name => account.Name;
    /// <summary>
    /// Skips empty names before joining. For example, team "Ventas" with an empty user name gives
    /// just "Ventas".
    /// </summary>
    public string Subtitle { get; } = connected
        ? string.Join(" · ", new[] { account.TeamName, account.UserName }.Where(s => !string.IsNullOrEmpty(s)))
        : "Sin conectar";
    public Brush DotBrush { get; } = Design.BrushFor(account);
    public bool IsActive { get; } = isActive;
    public bool IsSelected { get; } = isSelected;
    public bool CanMoveUp { get; } = canMoveUp;
    public bool CanMoveDown { get; } = canMoveDown;
}
/// <summary>
/// El panel Entornos: la lista de entornos y su editor, con el último
/// sondeo y sus errores.
/// </summary>
public sealed partial class AccountsViewModel : ObservableObject, IDisposable
{
    private readonly AppEnvironment _env;
    private readonly ConfirmAsync _confirm;
    /// <summary>Entorno seleccionado en la lista.</summary>
    private string? _selectedId;
    public ObservableCollection<AccountListItem> Items { get; } = [];
    [ObservableProperty]
    public partial AccountEditorViewModel? Editor { get; set; }
    public AccountsViewModel(AppEnvironment env, ConfirmAsync confirm)
    {
        _env = env;
        _confirm = confirm;
        // Starts on the active account. Rebuild also falls back to it whenever this id is null or
        // no longer matches any account.
        _selectedId = env.Accounts.Active?.Id;
        ClientLevelChoices = [.. Enum.GetValues<ClientLevel>()
            .Select(l => new Choice<ClientLevel>(l, l.Label()))];
        // Showing every value every time is plenty; the current one is
        // appended in case the user edited the file by hand.
        PollChoices = SettingsViewModel.WithCurrent(
            [10, 15, 20, 30, 60, 120], env.Settings.PollSeconds, s => $"{s} s");
        env.Accounts.PropertyChanged += OnAccountsChanged;
        env.Repo.PropertyChanged += OnRepoChanged;
        env.Sync.PropertyChanged += OnSyncChanged;
        env.Tracker.PropertyChanged += OnTrackerChanged;
        Rebuild();
    }
    public AppSettings Settings => _env.Settings;
    public IReadOnlyList<Choice<ClientLevel>> ClientLevelChoices { get; }
    public IReadOnlyList<Choice<int>> PollChoices { get; }
    public string LastPollText => _env.Sync.LastPoll is { } t
        ? Relative(DateTimeOffset.Now - t) : "";
    public bool HasLastPoll => _env.Sync.LastPoll is not null;
    public string? SyncError => _env.Sync.LastError;
    [RelayCommand]
    private void Select(string? id)
    {
        _selectedId = id;
        Rebuild();
    }
    [RelayCommand]
    private void Add()
    {
        // The first account is named "ClickUp" and later ones are named by position. With two
        // accounts already present, the new one is "Entorno 3".
        var index = _env.Accounts.Accounts.Count;
        var account = _env.Accounts.Add(index == 0 ? "ClickUp" : $"Entorno {index + 1}");
        _selectedId = account.Id;
        Rebuild();
    }
    [RelayCommand]
    private void MoveUp(string? id) => Move(id, -1);

    [RelayCommand]
    private void MoveDown(string? id) => Move(id, +1);

    private void Move(string? id, int delta)
    {
        var accounts = _env.Accounts.Accounts;
        // An unknown or null id gives -1 and the move is ignored. Moving the first row up or the
        // last row down is ignored too.
        var from = accounts.ToList().FindIndex(a => a.Id == id);
        if (from < 0 || from + delta < 0 || from + delta >= accounts.Count) return;
        // There is no Rebuild here. The list refreshes only if the store raises an Accounts change
        // that OnAccountsChanged sees.
        _env.Accounts.Move(from, from + delta);
    }
    /// <summary>
    /// Rebuilds the list and editor from the account store.
    /// Simple and robust — account counts are tiny.
    /// </summary>
    private void Rebuild()
    {
        var accounts = _env.Accounts.Accounts;
        // If the selected account was removed, selection falls back to the active one. _selectedId
        // is then overwritten, so later rebuilds keep that fallback.
        var selected = accounts.FirstOrDefault(a => a.Id == _selectedId)
                       ?? _env.Accounts.Active;
        _selectedId = selected?.Id;
        var activeId = _env.Accounts.Active?.Id;
        // Rows are recreated rather than patched, because every AccountListItem value is fixed at
        // construction.
        Items.Clear();
        for (var i = 0; i < accounts.Count; i++)
        {
            var account = accounts[i];
            Items.Add(new AccountListItem(account, account.Id == activeId,
                account.Id == selected?.Id, _env.Repo.Providers.ContainsKey(account.Id),
                canMoveUp: i > 0, canMoveDown: i < accounts.Count - 1));
        }
        // The editor is replaced only when the selected account changes, and the old one is
        // disposed first. The same account keeps its editor and just refreshes it.
        if (selected?.Id != Editor?.AccountId)
        {
            Editor?.Dispose();
            Editor = selected is null ? null : new AccountEditorViewModel(
                _env, selected.Id, _confirm);
        }
        else
        {
            Editor?.Refresh();
        }
    }
    private void OnAccountsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to membership, order or the active id rebuild. Other store properties are
        // ignored.
        if (e.PropertyName is nameof(AccountStore.Accounts) or nameof(AccountStore.ActiveId)) Rebuild();
    }
    private void OnRepoChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Connected/not-connected state changed — rebuild the list. Any
        // other repo change only needs the editor's counts refreshed in place.
        if (e.PropertyName is nameof(TaskRepository.Providers)) Rebuild();
        else Editor?.RefreshCounts();
    }
    private void OnSyncChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasLastPoll));
        OnPropertyChanged(nameof(LastPollText));
        OnPropertyChanged(nameof(SyncError));
    }
    private void OnTrackerChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Re-raising on each tracker tick recomputes the relative age against the current time.
        if (e.PropertyName == nameof(TimeTracker.Now)) OnPropertyChanged(nameof(LastPollText));
    }
    /// <summary>
    /// Values are truncated to one unit. For example, 90 s gives "hace 1 min", 59.9 s gives "hace
    /// 59 s", and a negative span falls into "ahora mismo".
    /// </summary>
    private static string Relative(TimeSpan t)
    {
        if (t < TimeSpan.FromSeconds(1)) return "ahora mismo";
        if (t < TimeSpan.FromMinutes(1)) return $"hace {(int)t.TotalSeconds} s";
        if (t < TimeSpan.FromHours(1)) return $"hace {(int)t.TotalMinutes} min";
        return $"hace {(int)t.TotalHours} h";
    }
    /// <summary>
    /// Detaches from every source subscribed in the constructor, so they stop calling Rebuild on a
    /// discarded panel.
    /// </summary>
    public void Dispose()
    {
        _env.Accounts.PropertyChanged -= OnAccountsChanged;
        _env.Repo.PropertyChanged -= OnRepoChanged;
        _env.Sync.PropertyChanged -= OnSyncChanged;
        _env.Tracker.PropertyChanged -= OnTrackerChanged;
        Editor?.Dispose();
    }
}
