using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Clocky10.Support;

/// <summary>
/// Starting with Windows: the value "Clocky10" under the current user's <c>Run</c> key, holding the
/// quoted path of this executable. The Registry is the only record of the setting.
/// </summary>
internal static class LaunchAtLogin
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Clocky10";

    /// <summary>
    /// True when the Run value exists. Throws <see cref="SecurityException"/>,
    /// <see cref="UnauthorizedAccessException"/> or <see cref="IOException"/> when the Registry
    /// can't be read.
    /// </summary>
    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) is string { Length: > 0 };
        }
    }

    /// <summary>
    /// Writes or deletes the Run value. Throws <see cref="SecurityException"/>,
    /// <see cref="UnauthorizedAccessException"/> or <see cref="IOException"/> when the Registry
    /// refuses the change.
    /// </summary>
    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (enabled)
        {
            key.SetValue(ValueName, Command(ExePath ?? throw new IOException("No se conoce la ruta del programa.")));
        }
        else
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }

    /// <summary>
    /// When starting with Windows is on but the value points elsewhere (the .exe was moved or
    /// renamed), points it at this executable. Never throws: a failure goes to the
    /// <see cref="ActivityLog"/>.
    /// </summary>
    public static void RefreshPathIfEnabled()
    {
        if (ExePath is not { } path)
        {
            return;
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            if (key?.GetValue(ValueName) is not string { Length: > 0 } current)
            {
                return;
            }

            // Windows paths are case-insensitive, so only a real move rewrites the value.
            var wanted = Command(path);
            if (!string.Equals(current, wanted, StringComparison.OrdinalIgnoreCase))
            {
                key.SetValue(ValueName, wanted);
                ActivityLog.Write($"arrancar con Windows → ruta actualizada a {path}");
            }
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            ActivityLog.Write($"arrancar con Windows → ERROR al actualizar la ruta: {ex.Message}");
        }
    }

    /// <summary>The path of the running .exe (null only in exotic hosts).</summary>
    private static string? ExePath => Environment.ProcessPath;

    /// <summary>Quoted, so a path with spaces ("C:\Program Files\…") runs as one command.</summary>
    private static string Command(string path) => $"\"{path}\"";
}
