/*
 * Turns tasks, recent work, hidden ids, the active account and the query into the panel's row
 * list, and drives the selection over it. RebuildRows refills Rows in place and derives
 * _selectable, the rows that can be selected. Selection is an index into _selectable, not into
 * Rows. Keyboard, hover and click all set Selection, and ActivateSelected then either starts
 * tracking a task or opens the new-task form for a create row.
 */
using Clocky10.Core;
using CommunityToolkit.Mvvm.Input;

namespace Clocky10.Features.Panel;

public sealed partial class PanelViewModel
{
    // MARK: - Filas visibles

    [RelayCommand]
    private void SwitchAccount(string id)
    {
        // Choosing the account that is already active does nothing.
        if (id == _accounts.Active?.Id) return;
        _accounts.SetActive(id);
        Selection = 0;
        NewTaskListId = null;                     // las listas eran del entorno anterior
        // Scrolls to the first row, which may be a header, so the top of the list is shown.
        if (Rows.Count > 0) ScrollRequested?.Invoke(Rows[0]);
    }

    /// <summary>Atajo de teclado: cambia al entorno de la posición indicada (hasta el noveno).</summary>
    public void SwitchAccountAt(int index)
    {
        // Only the first nine accounts have a shortcut, and an index outside the account list is
        // ignored.
        if (index >= 0 && index < _accounts.Accounts.Count && index < 9)
            SwitchAccount(_accounts.Accounts[index].Id);
    }

    private void RebuildRows()
    {
        var level = _settings.ClientLevel;
        var currentId = _tracker.Current?.Task.Id;
        var tasks = _repo.Tasks;
        var open = tasks.Where(t => !t.IsDone).ToList();

        var byId = new Dictionary<string, TaskRef>();
        // TryAdd keeps the first task when ids repeat, so the lookup never throws on duplicates.
        foreach (var t in tasks) byId.TryAdd(t.Id, t);

        var active = _accounts.Active;
        var recent = new List<TaskRef>();
        // Recent work is filtered to the active account when there is one. A task still in the
        // repository is shown as its live copy, subject to StaysInRecents. A task missing from the
        // repository is kept if it is not a ClickUp task, or if the repository has no tasks at
        // all.
        foreach (var r in _tracker.RecentWork(20))
        {
            var task = r.Task;
            if (active is not null && !task.BelongsTo(active, _accounts.Accounts)) continue;
            if (byId.TryGetValue(task.Id, out var live))
            {
                var completedAt = _repo.CompletedAt.TryGetValue(task.Id, out var c) ? c : (DateTimeOffset?)null;
                if (TaskOrdering.StaysInRecents(task, live, completedAt, r.LastWorked))
                    recent.Add(live);
            }
            else if (task.Source != TaskSource.ClickUp || tasks.Count == 0)
            {
                recent.Add(task);
            }
        }

        var query = Query.Trim();
        var hiddenIds = _hidden.HiddenIds;
        var rows = new List<PanelRow>();

        if (query.Length == 0)
        {
            // With an empty query the list has up to 6 recents, then up to 80 open tasks by due
            // date, then a blank create row. The running task and hidden tasks are left out of
            // both sections.
            var shownRecent = recent.Where(t => t.Id != currentId && !hiddenIds.Contains(t.Id)).Take(6).ToList();
            if (shownRecent.Count > 0)
            {
                rows.Add(new HeaderRow("Recientes"));
                rows.AddRange(shownRecent.Select(t => new TaskRow(t, "recent", level)));
            }

            var due = TaskOrdering.ByDueDate(open.Where(t => t.Id != currentId && !hiddenIds.Contains(t.Id)))
                .Take(80).ToList();
            if (due.Count > 0)
            {
                // With no active account the heading defaults to the "assigned to you" text.
                rows.Add(new HeaderRow((active?.OnlyMyTasks ?? true) ? "Asignadas a ti · por fecha límite" : "Por fecha límite"));
                rows.AddRange(due.Select(t => new TaskRow(t, "due", level)));
            }
            rows.Add(new CreateRow(""));
        }
        else
        {
            // A search shows completed tasks nowhere, but it keeps the running and hidden tasks
            // and flags them on their rows. The trimmed query is also carried by the final create
            // row.
            var ranked = _repo.Search(query, recent.Select(t => t.Id).ToList()).Where(t => !t.IsDone);
            rows.AddRange(ranked.Select(t => new TaskRow(t, "search", level, t.Id == currentId, hiddenIds.Contains(t.Id))));
            rows.Add(new CreateRow(query));
        }

        // The bound collection is cleared and refilled rather than replaced, so the view keeps the
        // same instance.
        Rows.Clear();
        foreach (var r in rows) Rows.Add(r);

        _selectable = [.. rows.Where(r => r.IsSelectable)];
        // Example: with 3 selectable rows and Selection 5, the clamped value is 2. With no
        // selectable rows it is 0.
        var clamped = Math.Clamp(Selection, 0, Math.Max(0, _selectable.Count - 1));
        if (clamped != Selection)
            Selection = clamped;        // dispara la selección
        else
            OnSelectionChanged(clamped);
    }

    /// <summary>
    /// Returns null when the index is out of range, such as when nothing is selectable.
    /// </summary>
    private PanelRow? SelectedRow => Selection >= 0 && Selection < _selectable.Count ? _selectable[Selection] : null;

    partial void OnSelectionChanged(int value)
    {
        for (var i = 0; i < _selectable.Count; i++) _selectable[i].IsSelected = i == value;
    }

    public void MoveSelection(int delta)
    {
        if (_selectable.Count == 0) return;
        Selection = Math.Clamp(Selection + delta, 0, _selectable.Count - 1);
        // Moving onto the first selectable row scrolls to Rows[0] so any header above it stays
        // visible.
        var scrollTo = Selection == 0 && Rows.Count > 0 ? Rows[0] : _selectable[Selection];
        ScrollRequested?.Invoke(scrollTo);
    }

    public void Hover(PanelRow row)
    {
        var i = _selectable.IndexOf(row);
        if (i >= 0 && i != Selection) Selection = i;
    }

    public void Click(PanelRow row)
    {
        // Rows that are not selectable, such as headers, are ignored.
        var i = _selectable.IndexOf(row);
        if (i < 0) return;
        Selection = i;
        ActivateSelected();
    }

    public void ActivateSelected()
    {
        // A task row starts tracking and closes the panel, and a create row opens the form with
        // its name. A null selection does nothing.
        switch (SelectedRow)
        {
            case TaskRow t:
                _tracker.Start(t.Task);
                _actions.Close();
                break;
            case CreateRow c:
                BeginNewTask(c.Name);
                break;
        }
    }

    [RelayCommand]
    private void OpenRow(TaskRow row) { if (row is not null && row.CanOpen) _actions.OpenTask(row.Task); }

    [RelayCommand]
    private void ToggleHidden(TaskRow row)
    {
        if (row is null) return;
        if (row.IsHidden) _hidden.Unhide(row.Task.Id);
        else Hide(row.Task);
    }

    public void HideSelected()
    {
        // Search results can include hidden tasks, and those are not hidden again.
        if (SelectedRow is TaskRow t && !_hidden.IsHidden(t.Task.Id)) Hide(t.Task);
    }

    public void OpenSelected()
    {
        if (SelectedRow is TaskRow t && t.CanOpen) _actions.OpenTask(t.Task);
    }

    private void Hide(TaskRef task)
    {
        // The count is taken before hiding. count - 2 is the last index of a list one row shorter,
        // so with 5 rows and Selection 4 the selection becomes 3, and it never drops below 0.
        var count = _selectable.Count;
        _hidden.Hide(task);
        Selection = Math.Max(0, Math.Min(Selection, count - 2));
    }

    // MARK: - Acciones

    [RelayCommand]
    private void ClearQuery() => Query = "";

    public void NewTaskFromQuery() => BeginNewTask(Query);

    public void StopTracker() => _tracker.Stop();
}
