/*
 * Routes change notifications from the tracker, task repository, hidden-task service, account
 * store and settings into refreshes of the panel. While the panel is closed every notification is
 * ignored, because PrepareForOpen refreshes everything on opening. Each handler limits its work to
 * the parts that depend on the property that changed.
 */
using Clocky10.Services;
using System.ComponentModel;

namespace Clocky10.Features.Panel;

public sealed partial class PanelViewModel
{
    private void OnTrackerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!IsOpen) return;
        switch (e.PropertyName)
        {
            // A clock tick only refreshes the time-based texts. The discard question is refreshed
            // only while it is on screen.
            case nameof(TimeTracker.Now):
                OnPropertyChanged(nameof(ElapsedText));
                OnPropertyChanged(nameof(TodayText));
                if (HeaderMode == HeaderMode.ConfirmDiscard) OnPropertyChanged(nameof(DiscardQuestion));
                break;
            // A different running entry changes the header, and the rows too, because the running
            // task is left out of them.
            case nameof(TimeTracker.Current):
                RefreshHeader();
                RebuildRows();
                break;
            case nameof(TimeTracker.Revision):
                RebuildRows();
                RefreshFooter();
                break;
        }
    }

    private void OnDataChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!IsOpen) return;
        // A change in the refresh state or the error only touches the footer and the placeholder
        // text, and returns before the rows are rebuilt.
        if (ReferenceEquals(sender, _repo) && e.PropertyName is nameof(TaskRepository.IsRefreshing) or nameof(TaskRepository.LastError))
        {
            RefreshFooter();
            OnPropertyChanged(nameof(NoProjectsText));
            return;
        }
        else if (ReferenceEquals(sender, _repo) && e.PropertyName == nameof(TaskRepository.Projects))
        {
            // A new project list matters only while the new-task form is open.
            if (Mode == PanelMode.NewTask) RefreshProjects();
            return;
        }
        else if (ReferenceEquals(sender, _accounts))
        {
            RebuildAccounts();
            RefreshHeader();
        }
        else if (sender is null)
        {
            // ClientLevel also names the header's client and the project choices.
            RefreshHeader();
            if (Mode == PanelMode.NewTask) RefreshProjects();
        }
        // Account changes, a ClientLevel change and every other repository or hidden-task change
        // fall through to a full rebuild of the rows and footer.
        RebuildRows();
        RefreshFooter();
    }

    /// <summary>El panel lleva una pastilla por entorno.</summary>
    private void RebuildAccounts()
    {
        AccountChips.Clear();
        var activeId = _accounts.Active?.Id;
        var index = 0;
        foreach (var a in _accounts.Accounts)
            AccountChips.Add(new AccountChip(a, index++, a.Id == activeId));
        // Both properties depend on how many accounts there are, so they are re-announced after
        // the chips are rebuilt.
        OnPropertyChanged(nameof(HasSeveralAccounts));
        OnPropertyChanged(nameof(SearchPlaceholder));
    }
}
