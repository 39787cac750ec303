using System.IO;
using System.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using Clocky10.Services;
using Clocky10.Support;

namespace Clocky10.Features.Settings;

/// <summary>
/// Pestaña General: combos según la preferencia, arrancar con Windows y el
/// atajo global.
/// </summary>
public sealed partial class GeneralViewModel : ObservableObject
{
    private readonly AppEnvironment _env;
    private bool _launchAtLogin;

    public GeneralViewModel(AppEnvironment env)
    {
        _env = env;
        try { _launchAtLogin = LaunchAtLogin.IsEnabled; }
        catch (Exception e) when (e is
                   UnauthorizedAccessException or SecurityException or IOException)
        {
            // Sin acceso al Registro: arrancar con Windows no aplica en ese
            // entorno; el ajuste queda desactivado sin tumbar la pestaña.
        }
    }

    public AppSettings Settings => _env.Settings;

    /// <summary>
    /// El sistema es la fuente de verdad: el valor se lee al abrir la pestaña
    /// y sólo cambia si el Registro acepta la escritura.
    /// </summary>
    public bool LaunchAtLoginEnabled
    {
        get => _launchAtLogin;
        set
        {
            // Skips the Registry write when nothing changes.
            if (value == _launchAtLogin) return;
            try
            {
                LaunchAtLogin.SetEnabled(value);
                // The field changes only after the write succeeds, so a failure keeps the previous
                // value.
                _launchAtLogin = value;
                LoginError = null;
            }
            catch (Exception e) when (e is
                       UnauthorizedAccessException or SecurityException or IOException)
            {
                // Sin permiso de Registro (política de empresa, cuenta
                // estándar estricta…). El valor no cambia y se avisa abajo.
                LoginError = e.Message;
            }
            // Raised on failure too, so a toggle the user flipped goes back to the real state.
            OnPropertyChanged();
        }
    }

    [ObservableProperty] private string? _loginError;

    /// <summary>
    /// A null description means the shortcut is not available.
    /// </summary>
    public string HotKeyText => _env.HotKeyDescription ?? "No disponible (lo usa otra app)";
}
