using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Clocky10.Core;
using Clocky10.Support;

namespace Clocky10.Services;

/// <summary>
/// Keeps Clocky10 and ClickUp in step, both ways.
/// — Us → them: starting, stopping, adjusting or discarding a timer mirrors to ClickUp.
/// — Them → us: ClickUp's running timers are polled; a timer started there starts here, and
///   our ClickUp timer stops when it is no longer the one running there.
/// Remote changes are reported through <see cref="RemoteChange"/>.
/// </summary>
public sealed class ClickUpSyncService : ObservableObject
{
    /// <summary>How long to ignore polls after our own mirror call, so ClickUp's cache can't
    /// bounce a change back at us.</summary>
    private static readonly TimeSpan Quiet = TimeSpan.FromSeconds(8);

    private readonly AppSettings _settings;
    private readonly TimeTracker _tracker;
    private readonly TaskRepository _repo;
    private readonly DispatcherTimer _pollTimer;

    private bool _isPolling;
    private DateTimeOffset? _lastPoll;
    private string? _lastError;
    private DateTimeOffset _quietUntil = DateTimeOffset.MinValue;
    private Dictionary<string, string?> _lastSeen = [];

    /// <summary>Fires when a remote change is applied — for a quiet note.</summary>
    public event Action<string>? RemoteChange;

    public ClickUpSyncService(AppSettings settings, TimeTracker tracker, TaskRepository repo)
    {
        _settings = settings;
        _tracker = tracker;
        _repo = repo;
        _tracker.Events += Handle;

        _pollTimer = new DispatcherTimer(DispatcherPriority.Background);
        _pollTimer.Tick += (_, _) => UiThread.Forget(PollAsync(), "sincronizar");
        // (Re)start the poll loop whenever its interval changes.
        SchedulePolling();
        _settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AppSettings.PollSeconds)) SchedulePolling();
        };
    }

    /// <summary>When the remote side was last read; null until the first successful poll.</summary>
    public DateTimeOffset? LastPoll { get => _lastPoll; private set => SetProperty(ref _lastPoll, value); }

    /// <summary>Set when the last refresh or mirror call failed.</summary>
    public string? LastError { get => _lastError; private set => SetProperty(ref _lastError, value); }

    private AccountStore Accounts => _repo.Accounts;

    /// <summary>Reads the remote timers right now, without waiting for the next poll.</summary>
    public void PollNow() => UiThread.Forget(PollAsync(), "sincronizar");

    /// <summary>The set of logged-in accounts changed: the last poll no longer answers
    /// "did this account's timer change?" for what is tracking now, so the next one is free.</summary>
    public void AccountsChanged()
    {
        // With no earlier answers, every account is seen afresh. If nothing is tracked, any
        // running timer starts here; otherwise none does.
        _lastSeen = [];
        PollNow();
    }

    private void SchedulePolling()
    {
        // Never faster than 5 seconds, so PollSeconds 2, 0 or a negative value all poll every 5
        // seconds.
        var interval = TimeSpan.FromSeconds(Math.Max(5, _settings.PollSeconds));
        // Restarting a running timer with the same interval would push the next tick back.
        if (_pollTimer.Interval == interval && _pollTimer.IsEnabled) return;
        _pollTimer.Stop();
        _pollTimer.Interval = interval;
        _pollTimer.Start();
    }

    private async Task PollAsync()
    {
        // Ticks and PollNow can overlap while a poll awaits its reads; the flag keeps a second
        // poll from starting.
        if (!_settings.FollowClickUpTimers || _repo.Providers.Count == 0 || _isPolling ||
            DateTimeOffset.Now <= _quietUntil) return;

        _isPolling = true;
        try
        {
            // Every account against its own client, so one account failing doesn't keep the
            // others from being read.
            var results = await Task.WhenAll(
                Accounts.Accounts.Where(a => _repo.Providers.ContainsKey(a.Id)).Select(async a =>
                {
                    try { return (Account: a, Timer: await _repo.Providers[a.Id].CurrentTimerAsync(), Error: (Exception?)null); }
                    catch (Exception e) { return (Account: a, Timer: null, Error: e); }
                }));

            var readings = new List<Reading>();
            string? error = null;
            foreach (var (account, timer, exception) in results)
            {
                // Only the last failing account's message is kept. Failed accounts get no reading,
                // so Apply ignores them.
                if (exception is { } e) error = $"{account.Name}: {e.Message}";
                else readings.Add(new Reading(account, timer));
            }

            LastPoll = DateTimeOffset.Now;
            LastError = error;
            // The readings were taken before our own mirror call went out, so applying them now
            // could undo that change. The whole poll is dropped instead.
            if (DateTimeOffset.Now <= _quietUntil) return;     // a mirror started during the poll

            Apply(readings);
        }
        finally { _isPolling = false; }
    }

    /// <summary>One read of an account's current timer.</summary>
    private sealed record Reading(ClickUpAccount Account, RemoteTimer? Timer);

    private void Apply(IReadOnlyList<Reading> readings)
    {
        var entry = _tracker.Current;

        // Every answer is remembered, so the next poll can tell what changed since it.
        var previouslySeen = new Dictionary<string, string?>(_lastSeen);
        // Only accounts that answered are written, so an account whose read failed keeps its
        // earlier answer for the next comparison.
        foreach (var r in readings) _lastSeen[r.Account.Id] = r.Timer?.RemoteId;

        // The timer we're tracking is running in ClickUp too.
        if (entry is not null)
            foreach (var r in readings)
                if (r.Timer?.Task is { } t && t.Id == entry.Task.Id)
                {
                    var timer = r.Timer!;
                    var task = t with { AccountId = r.Account.Id };     // this account's own copy
                    _repo.Remember(task);
                    if (_tracker.Current?.RemoteId != timer.RemoteId) _tracker.SetRemoteId(timer.RemoteId);
                    _tracker.RefreshCurrentTask(task);                  // live clock + fresher details
                }

        // A newly started timer: the one whose id changed since its last answer with a
        // different task — or any timer at all when nothing was tracked.
        var started = readings
            .Select(r =>
            {
                var t = r.Timer?.Task;
                if (t is null || t.Id == entry?.Task.Id) return null;
                // An account with an earlier answer counts only if its timer id changed; a null id
                // that becomes one counts too. An account with no earlier answer, after the first
                // poll or AccountsChanged, counts only when nothing is tracked here.
                if (!(previouslySeen.TryGetValue(r.Account.Id, out var seen)
                    ? seen != r.Timer!.RemoteId
                    : entry is null)) return null;                     // that account's timer is old news
                return new { r.Account, Timer = r.Timer!, Task = t with { AccountId = r.Account.Id } };
            })
            .Where(x => x is not null)
            .MaxBy(x => x!.Timer.Start ?? DateTimeOffset.MinValue);
        // Of several newly started timers, only the one with the latest start is taken; a timer
        // with no start ranks lowest.
        if (started is not null)
        {
            _repo.Remember(started.Task);
            // Started a while ago in ClickUp? Take that start, but no earlier than the running
            // entry's. A start ahead of the local clock is taken as now.
            var now = DateTimeOffset.Now;
            var start = now;
            // Example: entry started 10:00, remote start 09:50, so 10:00; remote start 10:05, so
            // 10:05; remote start 10:20 at 10:15, so 10:15.
            if (started.Timer.Start is { } remoteStart && remoteStart <= now)
                start = entry is { } e && e.Start > remoteStart ? e.Start : remoteStart;
            _tracker.Start(started.Task, origin: EntryOrigin.ClickUp, at: start,
                remoteId: started.Timer.RemoteId, cause: ChangeCause.Remote);
            Accounts.SetActive(started.Account.Id);             // where the new timer runs is where the next one starts
            var who = Accounts.HasSeveral ? "Desde ClickUp · " + started.Account.Name : "Desde ClickUp";
            RemoteChange?.Invoke(who + ": " + started.Task.Name);
            // The new entry replaces the tracked one, so the stop check below must not also run on
            // this poll.
            return;
        }

        // Our ClickUp timer is no longer the one running in its account: it was stopped there.
        if (entry is { Task.Source: TaskSource.ClickUp }
            && (entry.RemoteId is not null || entry.Origin == EntryOrigin.ClickUp)
            && Accounts.Account(entry.Task.AccountId) is { } owner
            && readings.FirstOrDefault(r => r.Account.Id == owner.Id) is { } fromOwner
            && fromOwner.Timer?.TaskId != entry.Task.Id)
        {
            // Only the owning account's answer can stop the entry. If that account's read failed
            // this poll, it has no reading and the entry keeps running. An entry with no remote id
            // that did not start from ClickUp is never stopped from here.
            _tracker.Stop(cause: ChangeCause.Remote);
            RemoteChange?.Invoke("Parado en ClickUp: " + entry.Task.Name);
        }
    }

    private async Task FixRemoteTimesAsync(TimeEntry entry)
    {
        if (entry.StartEdited != true || entry.Task.Source is not TaskSource.ClickUp
            || entry.RemoteId is not { } id || entry.End is not { } end
            || _repo.Provider(entry.Task.AccountId) is not { } provider) return;

        await provider.UpdateTimesAsync(id, entry.Start, end);
    }

    private bool SameAccount(TimeEntry a, TimeEntry b) =>
        Accounts.Account(a.Task.AccountId)?.Id == Accounts.Account(b.Task.AccountId)?.Id;

    private void Handle(TrackerEvent trackerEvent)
    {
        if (!_settings.PushTimersToClickUp || _repo.Providers.Count == 0) return;

        switch (trackerEvent)
        {
            // We started a timer: start it in ClickUp too, and stop the one it replaced.
            case TrackerEvent.Started { Cause: ChangeCause.Local } started:
                // Set before the call starts, so a poll already past its first check is caught by
                // the one after its reads.
                _quietUntil = DateTimeOffset.Now + Quiet;
                Run(async () =>
                {
                    if (started.Entry.Task.Source is TaskSource.ClickUp
                        && _repo.Provider(started.Entry.Task.AccountId) is { } provider)
                    {
                        // The timer's id comes back now, not on the next poll, so a stop just
                        // after this one has it.
                        var remoteId = await provider.StartTimerAsync(started.Entry.Task.Id);
                        // The user may have moved on to another entry while the call was in
                        // flight; the id only goes to the entry it was started for.
                        if (_tracker.Current?.Id == started.Entry.Id) _tracker.SetRemoteId(remoteId);
                    }

                    // The timer it replaces stops in that account's ClickUp, unless the start
                    // in the same account already took its place.
                    if (started.Previous is { Task.Source: TaskSource.ClickUp } prev
                        && (started.Entry.Task.Source is not TaskSource.ClickUp || !SameAccount(started.Entry, prev))
                        && _repo.Provider(prev.Task.AccountId) is { } previousProvider)
                        await previousProvider.StopTimerAsync();

                    if (started.Previous is not null) await FixRemoteTimesAsync(started.Previous);
                }, clearErrorOnSuccess: true);
                break;

            case TrackerEvent.Stopped { Cause: ChangeCause.Local } stopped:
                // No quiet window when nothing goes to ClickUp, so polling carries on.
                if (stopped.Entry.Task.Source is not TaskSource.ClickUp || _repo.Provider(stopped.Entry.Task.AccountId) is not { } stoppedProvider) return;
                _quietUntil = DateTimeOffset.Now + Quiet;
                Run(async () =>
                {
                    await stoppedProvider.StopTimerAsync();
                    await FixRemoteTimesAsync(stopped.Entry);      // real start/end, not when the endpoint returned
                }, clearErrorOnSuccess: true);
                break;

            case TrackerEvent.Stopped { Cause: ChangeCause.Remote } stopped:
                // A stop that came from ClickUp is not sent back, and no quiet window is set.
                Run(() => FixRemoteTimesAsync(stopped.Entry));     // a start edited here still goes to ClickUp
                break;

            // Entries trimmed or removed by an adjusted start follow in ClickUp.
            case TrackerEvent.StartAdjusted adjusted:
                Run(async () =>
                {
                    foreach (var trimmed in adjusted.Trimmed.Where(t => t.Task.Source is TaskSource.ClickUp))
                    {
                        // An entry with no end is still running and has no final times to send.
                        if (trimmed.RemoteId is not { } id || trimmed.End is not { } end
                            || _repo.Provider(trimmed.Task.AccountId) is not { } trimmedProvider) continue;
                        await trimmedProvider.UpdateTimesAsync(id, trimmed.Start, end);
                    }

                    foreach (var removed in adjusted.Removed.Where(r => r.Task.Source is TaskSource.ClickUp))
                    {
                        if (removed.RemoteId is not { } id || _repo.Provider(removed.Task.AccountId) is not { } removedProvider) continue;
                        await removedProvider.DeleteTimeEntryAsync(id);
                    }
                });
                break;

            // A discarded timer never becomes time in ClickUp.
            case TrackerEvent.Discarded { Cause: ChangeCause.Local } discarded:
                if (discarded.Entry.Task.Source is not TaskSource.ClickUp || _repo.Provider(discarded.Entry.Task.AccountId) is not { } discardedProvider) return;
                _quietUntil = DateTimeOffset.Now + Quiet;
                Run(() => discardedProvider.DiscardTimerAsync(discarded.Entry.RemoteId), clearErrorOnSuccess: true);
                break;
        }
    }

    /// <summary>
    /// The caller does not wait, so two runs can interleave. Any failure ends up in LastError
    /// instead of escaping.
    /// </summary>
    private async void Run(Func<Task> work, bool clearErrorOnSuccess = false)
    {
        try
        {
            await work();
            // Runs that don't ask for it leave an earlier error showing even when they succeed.
            if (clearErrorOnSuccess) LastError = null;
        }
        catch (Exception e) { LastError = e.Message; }
    }
}
