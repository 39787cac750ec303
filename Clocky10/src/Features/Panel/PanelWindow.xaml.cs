using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Clocky10.Support;

namespace Clocky10.Features.Panel;

/// <summary>
/// El panel junto al área de notificación: una ventana sin marco que vive lo que dura la app, se
/// esconde al perder el foco y solo se cierra de verdad al salir.
/// </summary>
public partial class PanelWindow : Window
{
    private readonly PanelViewModel _model;

    /// <summary>
    /// When the panel last hid. The tray click that takes the focus away also arrives as a click
    /// on the icon, and must not open the panel again.
    /// </summary>
    private DateTime _hiddenAt = DateTime.MinValue;
    private bool _shuttingDown;
    private bool _closed;

    public PanelWindow(PanelViewModel model)
    {
        _model = model;
        DataContext = model;
        InitializeComponent();

        model.FocusRequested += OnFocusRequested;
        model.ScrollRequested += row => MainPanel.ScrollTo(row);

        PreviewKeyDown += OnPreviewKeyDown;
        // Clicking anywhere else hides the panel, as a menu would.
        Deactivated += (_, _) => HidePanel();
        // The height follows the content and the window hangs from the tray corner, so every
        // change of size places it again.
        SizeChanged += (_, _) => { if (IsShown) TrayPlacement.PlaceNearTray(this); };
        Closing += OnClosing;
        Closed += (_, _) => _closed = true;
    }

    /// <summary>Si el panel está a la vista.</summary>
    public bool IsShown { get; private set; }

    /// <summary>Si el panel acaba de esconderse (hace menos de 300 ms).</summary>
    public bool ClosedRecently => DateTime.UtcNow - _hiddenAt < TimeSpan.FromMilliseconds(300);

    public void ShowPanel()
    {
        if (_closed) return;
        _model.IsOpen = true;
        IsShown = true;
        Show();
        // The layout pass gives SizeToContent its height before the window is placed.
        UpdateLayout();
        TrayPlacement.PlaceNearTray(this);
        Activate();
        Native.SetForegroundWindow(new WindowInteropHelper(this).Handle);
    }

    public void HidePanel()
    {
        // IsShown goes false before Hide, because hiding the active window raises Deactivated,
        // which comes back here.
        if (!IsShown || _closed) return;
        IsShown = false;
        _hiddenAt = DateTime.UtcNow;
        Hide();
        _model.DidClose();
    }

    /// <summary>Cierra la ventana de verdad, al salir de la app.</summary>
    public void CloseForShutdown()
    {
        _shuttingDown = true;
        if (!_closed) Close();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_shuttingDown) return;
        // Alt+F4 only hides the panel. Hiding is posted because a window cannot change its
        // visibility while its Closing event runs.
        e.Cancel = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(HidePanel));
    }

    /// <summary>
    /// The request comes while the view it names may still be collapsed (the mode changes in the
    /// same call), so focus is moved once layout has run.
    /// </summary>
    private void OnFocusRequested(PanelFocus focus) =>
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (!IsShown) return;
            switch (focus)
            {
                case PanelFocus.Search: MainPanel.FocusSearch(); break;
                case PanelFocus.NewTaskName: NewTaskPanel.FocusName(); break;
                case PanelFocus.StartTime: MainPanel.FocusDraft(); break;
            }
        });

    /// <summary>
    /// The panel's keys:
    /// - Up/Down move through the rows, or nudge the start time by a minute in its field.
    /// - Enter starts the selected row, saves the start, confirms the discard or creates the task.
    /// - Escape backs out one step (editor, new task, hidden tasks, query), then hides the panel.
    /// - Ctrl+Supr hides the selected task for today, Ctrl+Enter opens it in ClickUp.
    /// - Ctrl+N creates a task named as the query, Ctrl+S stops the counter.
    /// - Ctrl+1..9 switch account, Ctrl+, opens the settings.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The open list picker keeps its own keys: arrows choose, Enter takes, Escape closes it.
        if (_model.IsNewTaskMode && NewTaskPanel.IsPickerOpen) return;

        e.Handled = Keyboard.Modifiers switch
        {
            ModifierKeys.None => HandleKey(e.Key),
            ModifierKeys.Control => HandleControlKey(e.Key),
            _ => false,
        };
    }

    private bool HandleKey(Key key)
    {
        switch (key)
        {
            case Key.Up or Key.Down when _model.IsMainMode:
                var delta = key == Key.Up ? -1 : 1;
                // In the start field Up makes the start a minute later and Down a minute earlier.
                if (MainPanel.IsDraftFocused) _model.NudgeDraft(-delta);
                else _model.MoveSelection(delta);
                return true;

            case Key.Enter when _model.IsMainMode:
                if (_model.IsEditingStart) _model.SaveStartCommand.Execute(null);
                else if (_model.IsConfirmingDiscard) _model.ConfirmDiscardCommand.Execute(null);
                else _model.ActivateSelected();
                return true;

            case Key.Enter when _model.IsNewTaskMode:
                if (_model.CreateCommand.CanExecute(null)) _model.CreateCommand.Execute(null);
                return true;

            case Key.Escape:
                // One step back from what is on screen; with nothing left to undo, the panel hides.
                if (!_model.IsMainMode) _model.BackToMainCommand.Execute(null);
                else if (!_model.IsHeaderNormal) _model.CancelHeaderCommand.Execute(null);
                else if (_model.Query.Length > 0) _model.ClearQueryCommand.Execute(null);
                else HidePanel();
                return true;
        }
        return false;
    }

    private bool HandleControlKey(Key key)
    {
        switch (key)
        {
            case Key.Delete when _model.IsMainMode:
                _model.HideSelected();
                return true;
            case Key.Enter when _model.IsMainMode:
                _model.OpenSelected();
                return true;
            case Key.N when _model.IsMainMode:
                _model.NewTaskFromQuery();
                return true;
            case Key.S:
                _model.StopTracker();
                return true;
            case >= Key.D1 and <= Key.D9:
                _model.SwitchAccountAt(key - Key.D1);
                return true;
            case >= Key.NumPad1 and <= Key.NumPad9:
                _model.SwitchAccountAt(key - Key.NumPad1);
                return true;
            case Key.OemComma:
                _model.OpenSettingsCommand.Execute(null);
                return true;
        }
        return false;
    }
}
