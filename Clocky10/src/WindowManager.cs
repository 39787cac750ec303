using System.Windows;
using System.Windows.Input;
using Clocky10.Features.Reports;
using Clocky10.Features.Settings;

namespace Clocky10;

/// <summary>
/// Las ventanas de informes y de ajustes: una de cada, traída al frente si ya está abierta.
/// Mientras un recordatorio está a la vista, rechazan clics y teclas y avisan con
/// <see cref="SetBlocked"/>.
/// </summary>
public sealed class WindowManager(AppEnvironment env)
{
    private ReportsWindow? _reports;
    private SettingsWindow? _settings;
    private bool _blocked;
    private Action? _nudge;

    public void ShowReports() => Show(_reports ??= Track(new ReportsWindow(env)));

    public void ShowSettings() => Show(_settings ??= Track(new SettingsWindow(env)));

    /// <summary>Con <paramref name="blocked"/>, las ventanas rechazan la entrada y llaman a <paramref name="nudge"/>.</summary>
    public void SetBlocked(bool blocked, Action? nudge)
    {
        _blocked = blocked;
        _nudge = nudge;
    }

    public void CloseAll()
    {
        _reports?.Close();
        _settings?.Close();
    }

    private T Track<T>(T window) where T : Window
    {
        window.PreviewMouseDown += OnInput;
        window.PreviewKeyDown += OnInput;
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(window, _reports)) _reports = null;
            if (ReferenceEquals(window, _settings)) _settings = null;
        };
        return window;
    }

    private static void Show(Window window)
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private void OnInput(object sender, InputEventArgs e)
    {
        if (!_blocked) return;
        e.Handled = true;
        _nudge?.Invoke();
    }
}
