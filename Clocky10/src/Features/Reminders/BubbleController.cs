using System.Media;
using System.Windows;
using System.Windows.Threading;

namespace Clocky10.Features.Reminders;

/// <summary>Presenta el globo, lo sacude cuando hace falta llamar la atención y lo cierra.</summary>
public sealed class BubbleController
{
    public event Action? Closed;

    private BubbleWindow? _window;
    private IDisposable? _contentModel;
    private DispatcherTimer? _dismissTimer, _shakeTimer;

    public bool IsShown => _window is { IsVisible: true };

    public void Show(FrameworkElement content, TimeSpan? dismissAfter, bool interactive = true)
    {
        // Only one bubble is shown at a time. The previous one closes without a fade, and its
        // content is disposed before the new window is built.
        Close(animated: false);
        var window = new BubbleWindow(content, interactive);
        _window = window;
        // The controller owns the content's DataContext when it is IDisposable and disposes it
        // after the window goes.
        _contentModel = content.DataContext as IDisposable;
        window.Present();
        // A null, zero or negative timeout leaves the bubble open until Close is called.
        if (dismissAfter is { } timeout && timeout > TimeSpan.Zero)
        {
            _dismissTimer = new DispatcherTimer { Interval = timeout };
            _dismissTimer.Tick += (_, _) => Close(animated: true);
            _dismissTimer.Start();
        }
    }
    /// <summary>
    /// El globo sigue a la vista: toma el teclado, se sacude de lado a lado y suena el pitido del sistema.
    /// </summary>
    public void Nudge()
    {
        if (_window is not { } window)
            return;
        window.TakeKeyboard();
        double[] offsets = [-10, 9, -7, 5, -3, 0];
        int step = 0;
        _shakeTimer?.Stop();
        _shakeTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(45) };
        _shakeTimer.Tick += (_, _) =>
        {
            // The shake stops after the six offsets, or earlier if the bubble was replaced or
            // closed meanwhile. The final 0 returns the bubble to its resting place.
            if (step >= offsets.Length || _window != window)
            {
                _shakeTimer?.Stop();
                return;
            }
            window.Place(offsets[step++]);
        };
        _shakeTimer.Start();
        SystemSounds.Beep.Play();
    }

    public void Close(bool animated = true)
    {
        _dismissTimer?.Stop();
        _dismissTimer = null;
        _shakeTimer?.Stop();
        _shakeTimer = null;
        if (_window is not { } window)
            return;
        // _window is cleared before Closed fires, so handlers see IsShown as false and a
        // re-entrant Close returns early.
        _window = null;
        var model = _contentModel;
        _contentModel = null;
        Closed?.Invoke();
        // The content model is captured locally because _contentModel is already cleared. It is
        // disposed only after the fade ends.
        window.Dismiss(animated, () => model?.Dispose());
    }
}
