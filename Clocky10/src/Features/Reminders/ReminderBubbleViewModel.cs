using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Clocky10.Core;
using Clocky10.Services;
using Wpf.Ui.Controls;

namespace Clocky10.Features.Reminders;

/// <summary>
/// Las acciones que el globo delega en quien lo abre.
/// </summary>
public sealed record BubbleActions(
    Action Confirm, Action SwitchTask, Action Stop, Action Complete,
    Action StopAtLastConfirmation, Action Dismiss);

/// <summary>Estado y órdenes del globo de recordatorio.</summary>
public sealed partial class ReminderBubbleViewModel : ObservableObject, IDisposable
{
    private readonly TimeTracker _tracker;
    private readonly ReminderPrompt _prompt;
    private readonly BubbleActions _actions;

    public ReminderBubbleViewModel(ReminderPrompt prompt, TimeTracker tracker, BubbleActions actions)
    {
        _prompt = prompt;
        _tracker = tracker;
        _actions = actions;
        // Dispose removes this handler; until then the tracker holds a reference to this model.
        _tracker.PropertyChanged += OnTrackerChanged;
    }

    public string Message => _prompt.Message;
    public bool IsActive => _prompt.Kind == ReminderPrompt.PromptKind.Active;
    public bool IsIdle => !IsActive;
    public SymbolRegular Symbol => IsActive ? SymbolRegular.CheckboxChecked24 : SymbolRegular.CheckboxUnchecked24;
    /// <summary>
    /// With a task running, the duration is live from the tracker's clock; otherwise it is the
    /// value fixed in the prompt.
    /// </summary>
    private TimeSpan Elapsed => _tracker.Current?.Duration(_tracker.Now) ?? _prompt.Elapsed;
    // Con una tarea en marcha se lee del anotador; si no, del aviso que abrió el globo.
    private TimeSpan SinceConfirmation =>
        _tracker.Current is null ? _prompt.SinceConfirmation : _tracker.SinceLastConfirmation;

    public string ElapsedText => "Llevas " + DurationFormat.Short(Elapsed);

    /// <summary>
    /// Ofrece descontar el tramo sin confirmar cuando hay una tarea en marcha y pasa de cinco minutos.
    /// </summary>
    public bool ShowStopAtLastConfirmation => IsActive && _prompt.SinceConfirmation > TimeSpan.FromMinutes(5);

    public string StopAtLastConfirmationText =>
        "Lo dejé hace " + DurationFormat.Short(SinceConfirmation) + " · descontar";

    [RelayCommand]
    private void Confirm() => _actions.Confirm();

    [RelayCommand]
    private void SwitchTask() => _actions.SwitchTask();

    [RelayCommand]
    private void Stop() => _actions.Stop();

    [RelayCommand]
    private void Complete() => _actions.Complete();

    [RelayCommand]
    private void StopAtLastConfirmation() => _actions.StopAtLastConfirmation();

    [RelayCommand]
    private void Dismiss() => _actions.Dismiss();

    private void OnTrackerChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the clock tick refreshes the two texts. Message, IsActive and the button visibility
        // come from the prompt and never change.
        if (e.PropertyName != nameof(TimeTracker.Now))
            return;
        OnPropertyChanged(nameof(ElapsedText));
        OnPropertyChanged(nameof(StopAtLastConfirmationText));
    }

    public void Dispose() => _tracker.PropertyChanged -= OnTrackerChanged;
}
