using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Clocky10.Core;
using Clocky10.Support;

namespace Clocky10.Services;

/// <summary>
/// The ClickUp accounts the user added. One is <b>active</b> — its token is what the clock reads and
/// edits. Accounts live in <c>accounts.json</c>; each token lives in its own credential store entry.
/// </summary>
public sealed class AccountStore : ObservableObject
{
    public const string FileName = "accounts.json";

    private readonly AppSettings _settings;
    private readonly JsonFile<List<ClickUpAccount>> _file;
    private List<ClickUpAccount> _accounts;
    private string? _activeId;

    public AccountStore(AppSettings settings, string? directory = null)
    {
        _settings = settings;
        _file = new JsonFile<List<ClickUpAccount>>(Path.Combine(directory ?? AppPaths.SupportDirectory, FileName));
        _accounts = _file.Load() ?? new List<ClickUpAccount>();

        // The active account is remembered, but only while it still exists — otherwise fall back to the
        // first one rather than silently working against nothing.
        var saved = settings.ActiveAccountId;
        // A saved id that no longer matches any account falls back to the first account. With no
        // accounts it is null. The settings file is not rewritten here.
        _activeId = saved is not null && _accounts.Any(a => a.Id == saved)
            ? saved
            : _accounts.FirstOrDefault()?.Id;
    }

    public IReadOnlyList<ClickUpAccount> Accounts => _accounts;

    public string? ActiveId => _activeId;

    /// <summary>The account the app works as; falls back to the first one if the id is stale.</summary>
    public ClickUpAccount? Active => _accounts.FirstOrDefault(a => a.Id == _activeId) ?? _accounts.FirstOrDefault();

    /// <summary>True when there is more than one account.</summary>
    public bool HasSeveral => _accounts.Count > 1;

    /// <summary>True when at least one account has a workspace to read from.</summary>
    public bool IsConfigured => _accounts.Any(a => a.TeamId is not null);

    public ClickUpAccount? Account(string? accountId) => _accounts.Account(accountId);

    /// <summary>The personal token of <paramref name="account"/>, or <c>null</c> when none is stored.</summary>
    public string? Token(ClickUpAccount account) => CredentialStore.Get(account.TokenKey);

    public void SetActive(string? id)
    {
        // Ignores the current id and any id not in the list. Because of that, SetActive(null) does
        // nothing once accounts exist, and only Remove can clear the active id.
        if (id == _activeId || _accounts.All(a => a.Id != id))
        {
            return;
        }

        _activeId = id;
        _settings.ActiveAccountId = id;
        OnPropertyChanged(nameof(ActiveId));
        OnPropertyChanged(nameof(Active));
    }

    /// <summary>Adds a new account and returns it so the editor can be pointed at it.</summary>
    public ClickUpAccount Add(string name)
    {
        var account = new ClickUpAccount
        {
            Name = name,
            ColorIndex = _accounts.NextColorIndex(Design.AccountPalette.Count),
        };

        // Copy-on-write: never mutate `_accounts` in place.
        _accounts = [.. _accounts, account];
        // The list is saved before activation, so the first account is on disk when it becomes
        // active.
        Save();
        // Only the very first account becomes active by itself. Later additions leave the active
        // one unchanged.
        if (_accounts.Count == 1)
        {
            SetActive(account.Id);
        }

        return account;
    }

    public void Update(ClickUpAccount account)
    {
        var index = _accounts.FindIndex(a => a.Id == account.Id);
        // Skips the write and notification when the id is unknown or the stored entry already
        // equals the new one.
        if (index < 0 || _accounts[index].Equals(account))
        {
            return;
        }

        // Replaces the entry in a fresh copy, so lists handed out earlier through Accounts keep
        // their old contents.
        _accounts = new List<ClickUpAccount>(_accounts) { [index] = account };
        Save();
    }

    public void SetToken(string? token, ClickUpAccount account) => CredentialStore.Set(token?.Trim(), account.TokenKey);

    public void Remove(string id)
    {
        var account = _accounts.FirstOrDefault(a => a.Id == id);
        if (account is null)
        {
            return;
        }

        // The account's credential entry is set to null before the account leaves the list.
        CredentialStore.Set(null, account.TokenKey);
        _accounts = _accounts.Where(a => a.Id != id).ToList();
        Save();

        // When the active account is removed, the first remaining account takes over, or null when
        // none remain. Settings follow.
        if (_activeId == id)
        {
            _activeId = _accounts.FirstOrDefault()?.Id;
            _settings.ActiveAccountId = _activeId;
            OnPropertyChanged(nameof(ActiveId));
            OnPropertyChanged(nameof(Active));
        }
    }

    /// <summary>Moves the account at <paramref name="from"/> to <paramref name="to"/>.</summary>
    public void Move(int from, int to)
    {
        // An out-of-range `from` is ignored and `to` is clamped. With 3 accounts, Move(0, 10)
        // inserts at index 2, which is the end.
        if (from < 0 || from >= _accounts.Count)
        {
            return;
        }

        var list = new List<ClickUpAccount>(_accounts);
        var account = list[from];
        list.RemoveAt(from);
        list.Insert(Math.Clamp(to, 0, list.Count), account);
        _accounts = list;
        Save();
    }

    /// <summary>
    /// Raises Accounts, HasSeveral and Active after each write. ActiveId and IsConfigured are not
    /// raised here.
    /// </summary>
    private void Save()
    {
        _file.Save(_accounts);
        OnPropertyChanged(nameof(Accounts));
        OnPropertyChanged(nameof(HasSeveral));
        OnPropertyChanged(nameof(Active));
    }
}
