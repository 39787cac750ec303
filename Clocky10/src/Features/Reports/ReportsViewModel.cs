/*
 * Builds a time report for a chosen period from the tracker's stored entries and republishes it as
 * bindable summary text, client and task bar lists, a daily chart, a legend and day-grouped entry
 * rows. The Interval property turns the preset period or the custom dates into a window, Build
 * hands that window to ReportBuilder, and RebuildAll refreshes the summary, breakdowns and entry
 * groups in that order. The shared state is _report together with _selectedClientKey, which
 * narrows the task list, the entry list and the CSV export to one client row. While a timer runs,
 * each Now change takes the lighter Tick path instead of a full rebuild. Dispose must be called to
 * detach from the tracker and the settings.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using Clocky10.Core;
using Clocky10.Features.Settings;
using Clocky10.Services;
using Clocky10.Support;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Clocky10.Features.Reports;

/// <summary>
/// State for the reports window: which period is selected, the computed <see cref="Core.Report"/>
/// (mirrored for bindings), which client row is currently filtering the rest, and the grouped entry
/// list. Reacts to both <c>TimeTracker.Revision</c> (entries changed) and <c>TimeTracker.Now</c>
/// (live running entries), re-running <see cref="ReportBuilder.Build"/> while this window is open.
/// </summary>
public sealed partial class ReportsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Number of task rows shown while collapsed; HasMoreTasks compares the uncollapsed count
    /// against it.
    /// </summary>
    private const int TaskLimit = 12;

    private readonly AppEnvironment _env;
    private readonly ReportsActions _actions;

    /// <summary>
    /// Most recently built report. Every output reads from it, so it must be rebuilt before the
    /// refresh steps run.
    /// </summary>
    private Report _report;
    /// <summary>
    /// Id of the client slice that filters tasks and entries, or null for no filter. It is cleared
    /// when the period or level changes, and also when the rebuilt report no longer has that
    /// client.
    /// </summary>
    private string? _selectedClientKey;
    private int _ticks;
    /// <summary>
    /// Task row count before truncation to TaskLimit, kept for HasMoreTasks and ShowMoreText.
    /// </summary>
    private int _taskCount;

    public ReportsViewModel(AppEnvironment env, ReportsActions actions)
    {
        _env = env;
        _actions = actions;

        var today = DateTime.Today;
        // The default custom range covers the last seven days including today; on the 10th it runs
        // from the 4th to the 10th.
        _customStart = today.AddDays(-6);
        _customEnd = today;

        PeriodChoices = [.. Enum.GetValues<ReportPeriod>()
            .Select(p => new Choice<ReportPeriod>(p, p.Label()))];
        ClientLevelChoices = [.. Enum.GetValues<ClientLevel>()
            .Select(l => new Choice<ClientLevel>(l, l.Label()))];

        _report = Build();

        // These handlers stay attached until Dispose.
        env.Tracker.PropertyChanged += OnTrackerChanged;
        env.Settings.PropertyChanged += OnSettingsChanged;
        RebuildAll();
    }

    private TimeTracker Tracker => _env.Tracker;
    private ClientLevel Level => _env.Settings.ClientLevel;

    // MARK: - Inputs

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustom))]
    private ReportPeriod _period = ReportPeriod.ThisWeek;

    [ObservableProperty] private DateTime? _customStart;
    [ObservableProperty] private DateTime? _customEnd;

    /// <summary>The task column's expanded state — more than <see cref="TaskLimit"/> rows → "Mostrar las N tareas". Lives here, not in the view, so expanding/collapsing survives a rebuild.</summary>
    [ObservableProperty] private bool _showAllTasks;

    public IReadOnlyList<Choice<ReportPeriod>> PeriodChoices { get; }
    public IReadOnlyList<Choice<ClientLevel>> ClientLevelChoices { get; }

    public bool IsCustom => Period == ReportPeriod.Custom;

    public AppSettings Settings => _env.Settings;

    // MARK: - Outputs

    public ObservableCollection<SliceItem> ClientSlices { get; } = new();
    public ObservableCollection<SliceItem> TaskSlices { get; } = new();
    public ObservableCollection<LegendItem> Legend { get; } = new();
    public ObservableCollection<DayGroup> Days { get; } = new();

    [ObservableProperty] private DayChartData? _dayChart;

    /// <summary>
    /// The total duration decides emptiness, so a period whose entries add up to zero counts as
    /// empty.
    /// </summary>
    public bool HasData => _report.Total > TimeSpan.Zero;
    public bool IsEmpty => !HasData;

    public string TotalText => DurationFormat.Short(_report.Total);
    public string AverageText => DurationFormat.Short(_report.AveragePerActiveDay);

    /// <summary>
    /// The folder level reads "Clientes"; any other level pluralizes its label by appending "s".
    /// </summary>
    public string ClientCountTitle =>
        Level == ClientLevel.Folder
            ? "Clientes"
            : Level.Label() + "s";
    public string ClientCountText => _report.ByClient.Count.ToString(CultureInfo.CurrentCulture);
    public string TaskCountText => _report.ByTask.Count.ToString(CultureInfo.CurrentCulture);

    public string ClientCardTitle => "Por " + (Level == ClientLevel.Folder ? "cliente" : Level.Label().ToLower(CultureInfo.CurrentCulture));

    public string TaskCardTitle => SelectedClientName is { } name ? "Tareas · " + name : "Tareas";

    public bool HasMoreTasks => _taskCount > TaskLimit;
    public string ShowMoreText => ShowAllTasks ? "Mostrar menos" : $"Mostrar las {_taskCount} tareas";

    /// <summary>
    /// Only intervals longer than 1.5 days get the chart, so a single day (about 24 hours, even
    /// across a clock change) is excluded while two days (48 hours) are included.
    /// </summary>
    public bool ShowDailyChart => HasData && _report.Interval.Duration > TimeSpan.FromDays(1.5);

    private string? SelectedClientName
    {
        get
        {
            var key = _selectedClientKey;
            if (key is null) return null;
            // Returns null when the key is not in the current report, and the card title then
            // falls back to plain "Tareas".
            return _report.ByClient.FirstOrDefault(s => s.Id == key)?.Name;
        }
    }

    // MARK: - Commands

    [RelayCommand]
    private void ToggleClient(SliceItem slice)
    {
        if (slice is null) return;
        // Clicking the selected row again clears the filter, and clicking another row switches to
        // it. The summary is not refreshed because totals always cover the whole report.
        _selectedClientKey = _selectedClientKey == slice.Id ? null : slice.Id;
        RebuildBreakdowns();
        RebuildEntries();
    }

    [RelayCommand]
    private void ToggleShowAll() => ShowAllTasks = !ShowAllTasks;

    [RelayCommand]
    private void AddEntry() => _actions.EditEntry(null);

    [RelayCommand]
    private void EditEntry(EntryItem? item)
    {
        if (item is not null) _actions.EditEntry(item.Entry);
    }

    [RelayCommand]
    private void DeleteEntry(EntryItem? item)
    {
        if (item is not null) Tracker.Delete(item.Entry);
    }

    [RelayCommand]
    private void OpenEntryTask(EntryItem? item)
    {
        // Opens the entry's task link only when the row says it can.
        if (item?.CanOpen == true) ClickUpLinks.Open(item.Entry.Task);
    }

    [RelayCommand]
    private void ExportCsv()
    {
        var start = _report.Interval.Start.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The interval end is exclusive, so one second is taken off to name the last included day;
        // a week ending Monday at 00:00 is named by its Sunday.
        var end = _report.Interval.End.AddSeconds(-1).ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var path = _actions.AskSavePath($"Clocky10 {start} a {end}.csv");
        if (path is null) return;

        // Uses the filtered entries, so the export follows the client selection.
        var csv = CsvExporter.Csv(FilteredEntries(), Level, Tracker.Now);
        // Writes UTF-8 with a byte order mark. Only the three caught exception types are reported
        // to the user; any other exception propagates.
        try { File.WriteAllText(path, csv, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            _actions.ShowError("No se pudo guardar el CSV: " + e.Message);
        }
    }

    // MARK: - Build

    private void Tick()
    {
        // The report and summary are rebuilt, but the day groups are kept and only their running
        // items are updated in place, so the entry list is not recreated on every tick.
        var now = Tracker.Now;
        _report = Build();
        RefreshSummary();
        foreach (var group in Days)
        {
            var running = group.Entries.Where(e => e.IsRunning).ToList();
            if (running.Count == 0) continue;
            foreach (var item in running) item.Tick(now);
            group.TotalText = DayTotal(group, now);
        }
        // Cards re-render every 5 ticks while a timer is live.
        if (++_ticks % 5 == 0) RebuildBreakdowns();
    }

    private void RebuildAll()
    {
        _report = Build();
        // Drops a selection whose client has disappeared from the rebuilt report, for example
        // after its last entry was deleted.
        if (_selectedClientKey is { } key &&
            _report.ByClient.All(s => s.Id != key)) _selectedClientKey = null;
        RefreshSummary();
        RebuildBreakdowns();
        RebuildEntries();
    }

    private void RefreshSummary()
    {
        OnPropertyChanged(nameof(HasData));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(AverageText));
        OnPropertyChanged(nameof(ClientCountTitle));
        OnPropertyChanged(nameof(ClientCountText));
        OnPropertyChanged(nameof(TaskCountText));
        OnPropertyChanged(nameof(ShowDailyChart));
    }

    private void RebuildBreakdowns()
    {
        var r = _report;
        // The first client slice is taken as the bar maximum. Its ratio is 1, and a 1h client
        // beside a 4h first row gets 0.25.
        var clientMax = r.ByClient.Count > 0 ? r.ByClient[0].Time : TimeSpan.Zero;
        ClientSlices.Clear();
        foreach (var s in r.ByClient)
            ClientSlices.Add(new SliceItem(s, Design.BrushFor(s.Id), Ratio(s.Time, clientMax), s.Id == _selectedClientKey));

        var taskSource = TaskSlicesFor(r);
        _taskCount = taskSource.Count;
        var taskMax = taskSource.Count > 0 ? taskSource[0].Time : TimeSpan.Zero;
        TaskSlices.Clear();
        // When collapsed, only the first TaskLimit rows are shown. _taskCount still holds the full
        // count for the "Mostrar las N tareas" text.
        var shown = ShowAllTasks ? taskSource : [.. taskSource.Take(TaskLimit)];
        foreach (var s in shown)
            TaskSlices.Add(new SliceItem(s, Design.BrushFor(s.Subtitle ?? s.Id), Ratio(s.Time, taskMax), false));

        DayChart = ShowDailyChart ? new DayChartData(DaysIn(r.Interval), r.ByDay) : null;

        Legend.Clear();
        // One legend item per client name present in the daily buckets, sorted with the current
        // culture. Its colour comes from the first bucket's client key.
        foreach (var group in r.ByDay.GroupBy(b => b.ClientName).OrderBy(g => g.Key, StringComparer.CurrentCulture))
            Legend.Add(new LegendItem(group.Key, Design.BrushFor(group.First().ClientKey)));
        OnPropertyChanged(nameof(ClientCardTitle));
        OnPropertyChanged(nameof(TaskCardTitle));
        OnPropertyChanged(nameof(HasMoreTasks));
        OnPropertyChanged(nameof(ShowMoreText));
    }

    /// <summary>Top tasks by whole-task time, scoped to the selected client if one is selected. A client row only counts
    /// the entries inside it, so this is its own task table, re-ranked, with each task's fraction still taken as a share
    /// of the whole report total.</summary>
    private List<ReportSlice> TaskSlicesFor(Report r)
    {
        // With no selection, the report's own task table is used as it is.
        if (_selectedClientKey is null) return [.. r.ByTask];
        var entries = FilteredEntries();
        // Re-runs the builder over the client's entries only, then resets each Fraction against
        // the whole report total. A 1h task in a 4h report gets 0.25 even if the client has only
        // 2h. A zero total gives 0.
        return [.. ReportBuilder.Build(entries, r.Interval, Level, Tracker.Now)
            .ByTask
            .Select(s => s with { Fraction = r.Total > TimeSpan.Zero ? s.Time / r.Total : 0 })];
    }

    private void RebuildEntries()
    {
        var culture = CultureInfo.CurrentCulture;
        var cal = LocalCalendar.Current;
        var now = Tracker.Now;
        Days.Clear();
        // Entries are grouped by the local day of their start, newest day first, so an entry
        // crossing midnight stays under the day it started.
        foreach (var group in FilteredEntries().GroupBy(e => cal.StartOfDay(e.Start)).OrderByDescending(g => g.Key))
        {
            var title = group.Key.ToLocalTime().ToString("dddd d MMMM", culture);
            // Capitalize the weekday.
            if (title.Length > 0) title = char.ToUpper(title[0], culture) + title[1..];
            var items = group.Select(e => new EntryItem(e, Level, now)).ToList();
            var day = new DayGroup(title, items);
            day.TotalText = DayTotal(day, now);
            Days.Add(day);
        }
    }

    /// <summary>
    /// Sums each entry's duration at now, so a running entry counts up to the current moment.
    /// </summary>
    private static string DayTotal(DayGroup day, DateTimeOffset now) =>
        DurationFormat.Short(day.Entries.Aggregate(TimeSpan.Zero, (acc, e) => acc + e.Entry.Duration(now)));

    /// <summary>Entries inside the report window that roll up to the selected client row, or all of them when no
    /// client is selected.</summary>
    private List<TimeEntry> FilteredEntries()
    {
        var key = _selectedClientKey;
        // Matches each entry's client key at the current level against the selected key.
        return key is null ? [.. _report.Entries] : [.. _report.Entries.Where(e => e.Task.Location.ClientKey(Level) == key)];
    }

    /// <summary>Local day starts covered by the interval, capped at 400 days.</summary>
    private static List<DateTimeOffset> DaysIn(DateInterval interval)
    {
        var cal = LocalCalendar.Current;
        var days = new List<DateTimeOffset>();
        var cursor = cal.StartOfDay(interval.Start);
        // Walks local day starts from the start's day until the exclusive end, adding at most 400
        // days.
        while (cursor < interval.End && days.Count < 400)
        {
            days.Add(cursor);
            cursor = cal.AddDays(cursor, 1);
        }
        return days;
    }

    private Report Build() =>
        ReportBuilder.Build(Tracker.Store.Entries, Interval, Level, Tracker.Now);

    private DateInterval Interval
    {
        get
        {
            // A preset period yields its own interval. When none is returned, the custom dates are
            // used.
            if (ReportPeriodExtensions.Interval(Period, Tracker.Now) is { } computed) return computed;
            var cal = LocalCalendar.Current;
            // A missing custom date falls back to today, and reversed dates are swapped.
            var a = (CustomStart ?? DateTime.Today).Date;
            var b = (CustomEnd ?? DateTime.Today).Date;
            var (lo, hi) = a < b ? (a, b) : (b, a);
            // The end is the day after the later date and is exclusive. Dates of the 10th and the
            // 4th give the 4th 00:00 to the 11th 00:00.
            return new DateInterval(cal.FromLocal(lo), cal.FromLocal(hi.AddDays(1)));
        }
    }

    /// <summary>
    /// Returns 0 when the maximum is zero, so empty lists never divide by zero.
    /// </summary>
    private static double Ratio(TimeSpan value, TimeSpan max) =>
        max > TimeSpan.Zero ? value / max : 0;

    private void OnTrackerChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // An entry change or a change of the current entry needs a full rebuild.
            case nameof(TimeTracker.Revision) or nameof(TimeTracker.Current):
                RebuildAll();
                break;
            case nameof(TimeTracker.Now):
                // While a timer runs, Tick handles the update. Otherwise a rebuild happens only
                // when the preset interval no longer matches the built one.
                if (Tracker.IsRunning) Tick();
                else if (Period != ReportPeriod.Custom && ReportPeriodExtensions.Interval(Period, Tracker.Now) is { } computed && computed != _report.Interval)
                    RebuildAll(); // midnight rolled over while a preset period was open
                break;
        }
    }

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AppSettings.ClientLevel)) return;
        _selectedClientKey = null; // keys are level-specific; can't carry one across
        RebuildAll();
    }

    /// <summary>
    /// A new period can drop the selected client, so the selection is cleared before the rebuild.
    /// </summary>
    partial void OnPeriodChanged(ReportPeriod value)
    {
        _selectedClientKey = null;
        RebuildAll();
    }

    /// <summary>
    /// Custom date edits are ignored while a preset is active. Switching to Custom later rebuilds
    /// with them through OnPeriodChanged.
    /// </summary>
    partial void OnCustomStartChanged(DateTime? value) { if (IsCustom) RebuildAll(); }
    partial void OnCustomEndChanged(DateTime? value) { if (IsCustom) RebuildAll(); }
    /// <summary>
    /// Re-renders only the breakdowns, where the task truncation is applied.
    /// </summary>
    partial void OnShowAllTasksChanged(bool value) => RebuildBreakdowns();

    /// <summary>
    /// Without this, the tracker and the settings keep the view model alive and keep triggering
    /// rebuilds.
    /// </summary>
    public void Dispose()
    {
        _env.Tracker.PropertyChanged -= OnTrackerChanged;
        _env.Settings.PropertyChanged -= OnSettingsChanged;
    }
}
