using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Clocky10.Support;

namespace Clocky10.Features.Reminders;

/// <summary>
/// El globo: una ventana propia, que no se activa sola ni aparece en Alt+Tab, colocada junto al área de notificación.
/// </summary>
public partial class BubbleWindow : Window
{
    private readonly bool _interactive;

    public BubbleWindow(UIElement content, bool interactive)
    {
        _interactive = interactive;
        InitializeComponent();
        Host.Content = content;
        // Un globo no interactivo deja pasar el ratón.
        IsHitTestVisible = interactive;
        // The handle exists only from SourceInitialized, so the styles are set there, before the
        // window first appears.
        SourceInitialized += (_, _) =>
        {
            _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // These are the Win32 extended styles WS_EX_NOACTIVATE, WS_EX_TOOLWINDOW and
            // WS_EX_TRANSPARENT. They keep the bubble from taking focus when shown and keep it out
            // of Alt+Tab. On a non-interactive bubble they also let clicks fall through.
            const long noActivate = 0x08000000, toolWindow = 0x80, transparent = 0x20;
            long style = Native.GetExStyle(_hwnd) | noActivate | toolWindow;
            if (!_interactive)
                style |= transparent;
            Native.SetExStyle(_hwnd, style);
        };
        // Si el contenido cambia de tamaño, el globo se vuelve a colocar.
        SizeChanged += (_, _) => Place();
        // Un cambio de escala con el globo abierto obliga a recolocarlo con el desplazamiento que tenía.
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(new Action(() => Place(OffsetX)), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private nint _hwnd;
    public double OffsetX { get; private set; }

    /// <summary>
    /// Coloca el globo junto al área de notificación, desplazado en horizontal por <paramref name="offsetX"/>.
    /// </summary>
    public void Place(double offsetX = 0)
    {
        // The offset is remembered so a re-placement after a DPI change keeps it.
        OffsetX = offsetX;
        TrayPlacement.PlaceNearTray(this, offsetDip: offsetX);
    }

    public void Present()
    {
        Show();
        // The layout pass lets SizeToContent settle the size before Place positions the window.
        UpdateLayout();
        Place();
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>
    /// Permite que la ventana se active, la trae al frente y, si el foco no está ya dentro, lo lleva a su primer control.
    /// </summary>
    public void TakeKeyboard()
    {
        // Without a handle, or on a non-interactive bubble, the keyboard is never taken.
        if (_hwnd == nint.Zero || !_interactive)
            return;
        const long noActivate = 0x08000000;
        // The no-activate style is cleared for good, so the bubble can be activated from now on.
        Native.SetExStyle(_hwnd, Native.GetExStyle(_hwnd) & ~noActivate);
        Activate();
        Native.SetForegroundWindow(_hwnd);
        // Focus already inside the bubble stays where it is, so a repeated nudge does not move it.
        if (Keyboard.FocusedElement is not DependencyObject focused || !IsAncestorOf(focused))
            MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
    }

    /// <summary>
    /// Cierra el globo, con fundido si se pide, y avisa a <paramref name="completed"/> al terminar.
    /// </summary>
    public void Dismiss(bool animated, Action? completed = null)
    {
        if (!animated)
        {
            Close();
            completed?.Invoke();
            return;
        }
        // The fade starts from the current opacity, so a dismiss during the 220 ms entrance fade
        // does not jump back to fully opaque.
        var fade = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(150));
        fade.Completed += (_, _) =>
        {
            Close();
            completed?.Invoke();
        };
        BeginAnimation(OpacityProperty, fade);
    }
}
