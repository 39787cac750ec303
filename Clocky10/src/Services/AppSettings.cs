/*
 * Keeps the app's user settings in memory as observable properties and mirrors them to a JSON
 * file. SettingsData is the on-disk shape, and AppSettings loads it once in its constructor,
 * filling each property with either the stored value or a default. Every property setter goes
 * through Set, which raises change notification and, unless the constructor is still loading,
 * rewrites the whole file from current values via Save. IsWithinWorkHours reads three of these
 * settings to decide whether a given moment counts as work time.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Clocky10.Core;

namespace Clocky10.Services;

/// <summary>
/// What lives on disk in <c>settings.json</c>.
/// </summary>
public sealed class SettingsData
{
    /// <summary>
    /// Every field is nullable so that a key absent from settings.json deserializes to null,
    /// letting the constructor tell "not stored" apart from a stored 0 or false.
    /// </summary>
    [JsonPropertyName("reminderMinutes")] public int? ReminderMinutes { get; set; }

    [JsonPropertyName("remindWhenIdle")] public bool? RemindWhenIdle { get; set; }

    [JsonPropertyName("workHoursOnly")] public bool? WorkHoursOnly { get; set; }

    [JsonPropertyName("workStartHour")] public int? WorkStartHour { get; set; }

    [JsonPropertyName("workEndHour")] public int? WorkEndHour { get; set; }

    [JsonPropertyName("weekdaysOnly")] public bool? WeekdaysOnly { get; set; }

    [JsonPropertyName("bubbleAutoDismissSeconds")] public int? BubbleAutoDismissSeconds { get; set; }

    [JsonPropertyName("activeMessages")] public List<string>? ActiveMessages { get; set; }

    [JsonPropertyName("idleMessages")] public List<string>? IdleMessages { get; set; }

    [JsonPropertyName("showTaskInMenuBar")] public bool? ShowTaskInMenuBar { get; set; }

    [JsonPropertyName("menuBarMaxChars")] public int? MenuBarMaxChars { get; set; }

    [JsonPropertyName("showSecondsInMenuBar")] public bool? ShowSecondsInMenuBar { get; set; }

    /// <remarks>The client level, stored as its raw string value.</remarks>
    [JsonPropertyName("clientLevel")] public string? ClientLevel { get; set; }

    /// <summary>
    /// These JSON names are what existing files are matched against; changing one makes older files
    /// load null here and fall back to the default.
    /// </summary>
    [JsonPropertyName("clickup.pollSeconds")] public int? PollSeconds { get; set; }

    [JsonPropertyName("clickup.followTimers")] public bool? FollowClickUpTimers { get; set; }

    [JsonPropertyName("clickup.pushTimers")] public bool? PushTimersToClickUp { get; set; }

    [JsonPropertyName("lastUsedListId")] public string? LastUsedListId { get; set; }

    [JsonPropertyName("clickup.activeAccount")] public string? ActiveAccountId { get; set; }
}

/// <summary>
/// Observable, file-backed settings. Each property write is saved to <c>settings.json</c>.
/// </summary>
public sealed class AppSettings : ObservableObject
{
    public const string FileName = "settings.json";

    private readonly JsonFile<SettingsData> _file;
    /// <summary>
    /// True only while the constructor applies loaded values, so Set notifies but skips saving;
    /// without it each assignment there would rewrite the file once.
    /// </summary>
    private bool _loading;

    private int _reminderMinutes;
    private bool _remindWhenIdle;
    private bool _workHoursOnly;
    private int _workStartHour;
    private int _workEndHour;
    private bool _weekdaysOnly;
    private int _bubbleAutoDismissSeconds;
    private bool _showTaskInMenuBar;
    private int _menuBarMaxChars;
    private bool _showSecondsInMenuBar;
    private ClientLevel _clientLevel;
    private int _pollSeconds;
    private bool _followClickUpTimers;
    private bool _pushTimersToClickUp;
    private string? _lastUsedListId;
    private string? _activeAccountId;
    /// <summary>
    /// Start as empty arrays so the fields are never null before the constructor assigns them.
    /// </summary>
    private IReadOnlyList<string> _activeMessages = Array.Empty<string>();
    private IReadOnlyList<string> _idleMessages = Array.Empty<string>();

    public AppSettings(string? directory = null)
    {
        _file = new JsonFile<SettingsData>(Path.Combine(directory ?? AppPaths.SupportDirectory, FileName));
        // A null result from Load becomes an empty SettingsData, so every property below takes its
        // default.
        var data = _file.Load() ?? new SettingsData();
        // Must be set before the assignments and cleared after them, otherwise loading would
        // trigger a save for each property that changed.
        _loading = true;
        // Each default applies only when the key is missing or null; a stored value is kept as is,
        // even 0 or false.
        ReminderMinutes = data.ReminderMinutes ?? 30;
        RemindWhenIdle = data.RemindWhenIdle ?? true;
        WorkHoursOnly = data.WorkHoursOnly ?? true;
        WorkStartHour = data.WorkStartHour ?? 8;
        WorkEndHour = data.WorkEndHour ?? 20;
        WeekdaysOnly = data.WeekdaysOnly ?? true;
        BubbleAutoDismissSeconds = data.BubbleAutoDismissSeconds ?? 90;
        ActiveMessages = data.ActiveMessages ?? ReminderMessages.DefaultActive;
        IdleMessages = data.IdleMessages ?? ReminderMessages.DefaultIdle;
        ShowTaskInMenuBar = data.ShowTaskInMenuBar ?? true;
        MenuBarMaxChars = data.MenuBarMaxChars ?? 22;
        ShowSecondsInMenuBar = data.ShowSecondsInMenuBar ?? true;
        // A missing or unrecognised clientLevel string falls back to Folder.
        ClientLevel = data.ClientLevel.ParseClientLevel() ?? ClientLevel.Folder;
        PollSeconds = data.PollSeconds ?? 20;
        FollowClickUpTimers = data.FollowClickUpTimers ?? true;
        PushTimersToClickUp = data.PushTimersToClickUp ?? true;
        // These two have no default and stay null when absent from the file.
        LastUsedListId = data.LastUsedListId;
        ActiveAccountId = data.ActiveAccountId;
        // From here on any property change saves the file; loading alone writes nothing, so with
        // no file on disk none is created until some setting changes.
        _loading = false;
    }

    /// <summary>Minutes after which a reminder fires (<c>reminderMinutes</c>).</summary>
    public int ReminderMinutes { get => _reminderMinutes; set => Set(ref _reminderMinutes, value); }

    public bool RemindWhenIdle { get => _remindWhenIdle; set => Set(ref _remindWhenIdle, value); }

    public bool WorkHoursOnly { get => _workHoursOnly; set => Set(ref _workHoursOnly, value); }

    public int WorkStartHour { get => _workStartHour; set => Set(ref _workStartHour, value); }

    public int WorkEndHour { get => _workEndHour; set => Set(ref _workEndHour, value); }

    public bool WeekdaysOnly { get => _weekdaysOnly; set => Set(ref _weekdaysOnly, value); }

    /// <summary>How long a reminder bubble waits before auto-dismissing (<c>bubbleAutoDismissSeconds</c>).</summary>
    public int BubbleAutoDismissSeconds { get => _bubbleAutoDismissSeconds; set => Set(ref _bubbleAutoDismissSeconds, value); }

    public IReadOnlyList<string> ActiveMessages { get => _activeMessages; set => Set(ref _activeMessages, value); }

    public IReadOnlyList<string> IdleMessages { get => _idleMessages; set => Set(ref _idleMessages, value); }

    public bool ShowTaskInMenuBar { get => _showTaskInMenuBar; set => Set(ref _showTaskInMenuBar, value); }

    public int MenuBarMaxChars { get => _menuBarMaxChars; set => Set(ref _menuBarMaxChars, value); }

    public bool ShowSecondsInMenuBar { get => _showSecondsInMenuBar; set => Set(ref _showSecondsInMenuBar, value); }

    /// <summary>
    /// The client level, persisted in settings.json as <c>clientLevel</c>.
    /// </summary>
    public ClientLevel ClientLevel { get => _clientLevel; set => Set(ref _clientLevel, value); }

    public int PollSeconds { get => _pollSeconds; set => Set(ref _pollSeconds, value); }

    public bool FollowClickUpTimers { get => _followClickUpTimers; set => Set(ref _followClickUpTimers, value); }

    public bool PushTimersToClickUp { get => _pushTimersToClickUp; set => Set(ref _pushTimersToClickUp, value); }

    /// <summary>The ClickUp list id used last.</summary>
    public string? LastUsedListId { get => _lastUsedListId; set => Set(ref _lastUsedListId, value); }

    /// <summary>The ClickUp account the app works as; <c>null</c> until one is added and picked.</summary>
    public string? ActiveAccountId { get => _activeAccountId; set => Set(ref _activeAccountId, value); }

    /// <summary>True when <paramref name="date"/> (default: now) falls within the configured work hours.</summary>
    public bool IsWithinWorkHours(DateTimeOffset? date = null)
    {
        // With WorkHoursOnly off, any moment counts, whatever the weekday or hour.
        if (!WorkHoursOnly)
        {
            return true;
        }

        // Converted to local time so the weekday and hour match the user's clock, even when the
        // caller passes an offset from another zone.
        var local = (date ?? DateTimeOffset.Now).ToLocalTime();
        if (WeekdaysOnly && local.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
        {
            return false;
        }

        // Start hour is inclusive and end hour exclusive, compared on whole hours: with the
        // defaults 8 and 20, 19:59 gives true and 20:00 gives false.
        return local.Hour >= WorkStartHour && local.Hour < WorkEndHour;
    }

    /// <summary>
    /// SetProperty returns false when the new value equals the current one by the default equality
    /// comparer, and then nothing is notified or saved. For the message lists that comparison is by
    /// reference, so assigning a new list with the same items still saves.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (!SetProperty(ref field, value, name))
        {
            return;
        }

        if (!_loading)
        {
            Save();
        }
    }

    /// <summary>
    /// Writes a full snapshot of every property rather than only the changed one. The lists are
    /// copied into List&lt;string&gt; to fit SettingsData. ClientLevel goes out as its raw string,
    /// which ParseClientLevel reads back on the next load.
    /// </summary>
    private void Save() => _file.Save(new SettingsData
    {
        ReminderMinutes = ReminderMinutes,
        RemindWhenIdle = RemindWhenIdle,
        WorkHoursOnly = WorkHoursOnly,
        WorkStartHour = WorkStartHour,
        WorkEndHour = WorkEndHour,
        WeekdaysOnly = WeekdaysOnly,
        BubbleAutoDismissSeconds = BubbleAutoDismissSeconds,
        ActiveMessages = ActiveMessages.ToList(),
        IdleMessages = IdleMessages.ToList(),
        ShowTaskInMenuBar = ShowTaskInMenuBar,
        MenuBarMaxChars = MenuBarMaxChars,
        ShowSecondsInMenuBar = ShowSecondsInMenuBar,
        ClientLevel = ClientLevel.RawValue(),
        PollSeconds = PollSeconds,
        FollowClickUpTimers = FollowClickUpTimers,
        PushTimersToClickUp = PushTimersToClickUp,
        LastUsedListId = LastUsedListId,
        ActiveAccountId = ActiveAccountId,
    });
}
