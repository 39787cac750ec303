using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Clocky10.Support;

/// <summary>
/// A system-wide keyboard shortcut, received by a hidden message-only window. Create it on the UI
/// thread: the action runs there.
/// </summary>
internal sealed class GlobalHotKey : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    /// <summary>Holding the keys down fires once, not once per auto-repeat.</summary>
    private const uint MOD_NOREPEAT = 0x4000;
    private const int HotKeyId = 1;

    private readonly HwndSource _source;
    private readonly Action _action;
    /// <summary>Kept so the same delegate is removed that was added.</summary>
    private readonly HwndSourceHook _hook;
    private bool _disposed;

    /// <summary>The combination that was registered, as shown to the user (e.g. "Ctrl+Alt+T").</summary>
    public string Description { get; }

    private GlobalHotKey(HwndSource source, Action action, string description)
    {
        _source = source;
        _action = action;
        Description = description;
        _hook = Hook;
        _source.AddHook(_hook);
    }

    /// <summary>
    /// Registers the first of <paramref name="combos"/> that no other program holds (modifiers as
    /// in <c>RegisterHotKey</c>: 1 Alt, 2 Ctrl, 4 Shift, 8 Win; key as a virtual-key code) and calls
    /// <paramref name="action"/> each time it is pressed. Null when every combination is taken.
    /// </summary>
    public static GlobalHotKey? Register(IReadOnlyList<(uint Modifiers, uint Key, string Description)> combos, Action action)
    {
        // HWND_MESSAGE (-3) as parent gives a window that is never shown and only receives messages.
        var source = new HwndSource(new HwndSourceParameters("Clocky10.HotKey")
        {
            ParentWindow = new IntPtr(-3),
            WindowStyle = 0,
        });

        foreach (var (modifiers, key, description) in combos)
        {
            if (RegisterHotKey(source.Handle, HotKeyId, modifiers | MOD_NOREPEAT, key))
            {
                return new GlobalHotKey(source, action, description);
            }
        }

        source.Dispose();
        return null;
    }

    private IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && wParam.ToInt32() == HotKeyId)
        {
            handled = true;
            _action();
        }

        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        UnregisterHotKey(_source.Handle, HotKeyId);
        _source.RemoveHook(_hook);
        _source.Dispose();
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
