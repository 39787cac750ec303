using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Clocky10.Support;

/// <summary>
/// Where the system tray ends on this monitor and how tall the work area is — so windows can open
/// just above the clock instead of creeping across the screen.
/// </summary>
internal static class TrayPlacement
{
    public enum Edge
    {
        Left,
        Top,
        Right,
        Bottom,
    }

    /// <param name="WorkArea">Work area of the monitor in physical pixels — excludes the taskbar.</param>
    /// <param name="TaskbarEdge">Side of the screen the taskbar occupies on this monitor.</param>
    /// <param name="Scale">Per-monitor DPI scale factor (1.0 = 96 DPI).</param>
    public readonly record struct Info(Native.RECT WorkArea, Edge TaskbarEdge, double Scale);

    /// <summary>
    /// Work area and taskbar geometry for the primary monitor, or a sensible bottom-bar guess when no
    /// taskbar is present. APIs used: <c>GetMonitorInfo</c>, <c>SHAppBarMessage</c>, <c>GetDpiForMonitor</c>.
    /// </summary>
    public static Info Primary()
    {
        // Windows puts the primary monitor's top-left corner at the origin, so (0,0) always
        // resolves to the primary monitor. The default-to-primary flag covers any other case.
        var monitor = Native.MonitorFromPoint(new Native.POINT { X = 0, Y = 0 }, Native.MONITOR_DEFAULTTOPRIMARY);
        // GetMonitorInfo needs cbSize set to the struct size before the call.
        var info = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
        Native.GetMonitorInfo(monitor, ref info);

        // The scale stays 1.0 when per-monitor DPI can't be read, because the DLL or entry point
        // is missing or the call fails. Placement then treats DIPs as pixels.
        var scale = 1.0;
        try
        {
            if (Native.GetDpiForMonitor(monitor, Native.MONITOR_DPI_TYPE.MDT_EFFECTIVE_DPI, out var dpiX, out _) == 0 && dpiX > 0)
            {
                // For example, 144 DPI gives 1.5 and 120 DPI gives 1.25.
                scale = dpiX / 96.0;
            }
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }

        var workArea = info.rcWork;

        // Ask the shell where the taskbar is. Fall back to "bottom of the work area" when there is none to find.
        var data = new Native.APPBARDATA { cbSize = (uint)Marshal.SizeOf<Native.APPBARDATA>() };
        var edge = Edge.Bottom;
        if (Native.SHAppBarMessage(Native.ABM_GETTASKBARPOS, ref data) != UIntPtr.Zero)
        {
            edge = data.uEdge switch
            {
                Native.ABE_LEFT => Edge.Left,
                Native.ABE_TOP => Edge.Top,
                Native.ABE_RIGHT => Edge.Right,
                _ => Edge.Bottom,
            };

            // An auto-hiding taskbar (state bit 0) leaves the work area covering it, so carve its thickness out.
            var state = new Native.APPBARDATA { cbSize = data.cbSize };
            if (((uint)Native.SHAppBarMessage(Native.ABM_GETSTATE, ref state) & 1) != 0)
            {
                var screen = info.rcMonitor;
                var horizontal = edge is Edge.Top or Edge.Bottom;
                var thickness = horizontal ? data.rc.Height : data.rc.Width;
                // Caps the thickness at a quarter of the monitor's shorter side, so 1920×1080
                // allows at most 270 px. An odd taskbar rect can then never eat most of the work
                // area.
                thickness = Math.Clamp(thickness, 0, (int)(Math.Min(screen.Width, screen.Height) * 0.25));

                // Min/Max only ever shrink the work area, so one that already excludes the bar is
                // left as it is.
                workArea = edge switch
                {
                    Edge.Bottom => workArea with { Bottom = Math.Min(workArea.Bottom, screen.Bottom - thickness) },
                    Edge.Top => workArea with { Top = Math.Max(workArea.Top, screen.Top + thickness) },
                    Edge.Left => workArea with { Left = Math.Max(workArea.Left, screen.Left + thickness) },
                    Edge.Right => workArea with { Right = Math.Min(workArea.Right, screen.Right - thickness) },
                    _ => workArea,
                };
            }
        }
        else
        {
            // No taskbar reported: infer its edge from the side where the work area was shrunk.
            var full = info.rcMonitor;
            // The checks run in the order Top, Left, Right. Bottom stays the answer when no side
            // was shrunk.
            if (workArea.Top > full.Top)
            {
                edge = Edge.Top;
            }
            else if (workArea.Left > full.Left)
            {
                edge = Edge.Left;
            }
            else if (workArea.Right < full.Right)
            {
                edge = Edge.Right;
            }
        }

        return new Info(workArea, edge, scale);
    }

    /// <summary>
    /// Puts <paramref name="window"/> just inside the monitor's work area, hugging the screen corner
    /// based on which edge the taskbar occupies.
    /// Sizes come from <see cref="FrameworkElement.ActualWidth"/> in DIPs and are scaled to physical
    /// pixels before placement, so the window lands flush against the tray at any DPI scale.
    /// </summary>
    /// <param name="marginDip">Gap from the screen edge in DIPs (scaled to physical px). Default 12.</param>
    /// <param name="offsetDip">Extra horizontal shift in DIPs (scaled). Default 0.</param>
    public static void PlaceNearTray(Window window, double marginDip = 12, double offsetDip = 0)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // Without a handle or a measured size there is nothing to place, so the call silently does
        // nothing. Call it again after the window has been shown and laid out.
        if (hwnd == IntPtr.Zero || window.ActualWidth <= 0 || window.ActualHeight <= 0)
        {
            return;
        }

        var (workArea, edge, scale) = Primary();
        // Ceiling keeps the physical size from falling short of the real window. For example, 301
        // DIP at 1.25 is 376.25, which becomes 377 px.
        var width = (int)Math.Ceiling(window.ActualWidth * scale);
        var height = (int)Math.Ceiling(window.ActualHeight * scale);
        // The default 12 DIP margin becomes 18 px at a scale of 1.5.
        var margin = (int)Math.Round(marginDip * scale);

        int x, y;
        switch (edge)
        {
            case Edge.Left:
                x = workArea.Left + margin;
                y = workArea.Bottom - margin - height;
                break;
            case Edge.Top:
                x = workArea.Right - margin - width;
                y = workArea.Top + margin;
                break;
            // A right-side taskbar is already excluded by workArea.Right, so the bottom-right
            // corner sits next to it.
            default: // Bottom and Right
                x = workArea.Right - margin - width;
                y = workArea.Bottom - margin - height;
                break;
        }

        // The offset is applied after the corner is chosen and may push the window past the edge.
        // The clamp below pulls it back.
        x += (int)Math.Round(offsetDip * scale);

        // The clamp keeps the whole window inside the work area. If the window is bigger than the
        // work area, Max wins and it aligns to the left/top. SWP_NOSIZE makes the 0,0 size
        // arguments unused.
        Native.SetWindowPos(
            hwnd,
            IntPtr.Zero,
            Math.Max(workArea.Left, Math.Min(x, workArea.Right - width)),
            Math.Max(workArea.Top, Math.Min(y, workArea.Bottom - height)),
            0,
            0,
            Native.SWP_NOSIZE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
    }
}
