/*
 * Holds the reminder texts as newline-joined strings for editing. Each edit is split back into
 * trimmed, non-empty lines and written straight to the settings. The restore commands reset a text
 * to its defaults, which saves through the same change hook.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Clocky10.Core;
using Clocky10.Services;

namespace Clocky10.Features.Settings;

/// <summary>
/// Pestaña Mensajes: los textos del recordatorio, uno por línea, guardados
/// según se escribe.
/// </summary>
public sealed partial class MessagesViewModel : ObservableObject
{
    private readonly AppSettings _settings;

    [ObservableProperty] private string _activeText;
    [ObservableProperty] private string _idleText;

    public MessagesViewModel(AppSettings settings)
    {
        _settings = settings;
        _activeText = string.Join("\n", settings.ActiveMessages);
        _idleText = string.Join("\n", settings.IdleMessages);
    }

    [RelayCommand]
    private void RestoreActive() =>
        ActiveText = string.Join("\n", ReminderMessages.DefaultActive);

    [RelayCommand]
    private void RestoreIdle() =>
        IdleText = string.Join("\n", ReminderMessages.DefaultIdle);

    /// <summary>
    /// Converts CRLF to LF before splitting, so "a\r\n\r\n b " yields ["a", "b"]. Blank and
    /// whitespace-only lines are dropped.
    /// </summary>
    private static List<string> Lines(string text) => text
        .Replace("\r\n", "\n")
        .Split('\n')
        .Select(l => l.Trim())
        .Where(l => l.Length > 0)
        .ToList();

    partial void OnActiveTextChanged(string value) => _settings.ActiveMessages = Lines(value);
    partial void OnIdleTextChanged(string value) => _settings.IdleMessages = Lines(value);
}
