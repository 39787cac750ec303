using CommunityToolkit.Mvvm.ComponentModel;
using Wpf.Ui.Controls;
namespace Clocky10.Features.Settings;
/// <summary>Las secciones de la ventana de ajustes, en el orden del menú lateral.</summary>
public enum SettingsPane { Accounts, Reminders, Messages, General }

/// <summary>
/// Pide confirmación para una acción destructiva; true sólo si el usuario pulsa
/// <paramref name="confirmText"/>.
/// </summary>
public delegate Task<bool> ConfirmAsync(string title, string message, string confirmText);

/// <summary>Una sección del menú lateral.</summary>
public sealed record PaneItem(SettingsPane Pane, string Title, SymbolRegular Symbol);

/// <summary>One row in a settings dropdown: a stored value and its label.</summary>
public sealed record Choice<T>(T Value, string Label);

/// <summary>
/// Sidebar shell: las cuatro secciones y el editor de la que esté activa.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject, IDisposable
{
    /// <summary>Every value of a discrete preference, with its current value
    /// included even when it is not one of the offered presets.</summary>
    internal static List<Choice<int>> WithCurrent(
        IEnumerable<int> values, int current, Func<int, string> label)
    {
        var all = values.ToList();
        // The current value is added only when missing, then everything is sorted, e.g. presets
        // 10–120 with current 45 give 10, 15, 20, 30, 45, 60, 120.
        if (!all.Contains(current)) all.Add(current);
        return [.. all.OrderBy(v => v).Select(v => new Choice<int>(v, label(v)))];
    }

    public IReadOnlyList<PaneItem> Panes { get; } =
    [
        new PaneItem(SettingsPane.Accounts, "Entornos", SymbolRegular.Organization24),
        new PaneItem(SettingsPane.Reminders, "Recordatorios", SymbolRegular.Alert16),
        new PaneItem(SettingsPane.Messages, "Mensajes", SymbolRegular.ChatHelp24),
        new PaneItem(SettingsPane.General, "General", SymbolRegular.Options24),
    ];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(IsAccountsPane), nameof(IsRemindersPane),
        nameof(IsMessagesPane), nameof(IsGeneralPane))]
    public partial PaneItem SelectedPane { get; set; }

    public SettingsViewModel(AppEnvironment env, ConfirmAsync confirm)
    {
        Accounts = new AccountsViewModel(env, confirm);
        Reminders = new RemindersViewModel(env);
        Messages = new MessagesViewModel(env.Settings);
        General = new GeneralViewModel(env);
        // The window always opens on the first section, Entornos.
        SelectedPane = Panes[0];
    }

    public AccountsViewModel Accounts { get; }
    public RemindersViewModel Reminders { get; }
    public MessagesViewModel Messages { get; }
    public GeneralViewModel General { get; }
    /// <summary>
    /// Null-guarded because SelectedPane can be null until the reset below runs.
    /// </summary>
    public string Title => SelectedPane?.Title ?? "";
    public bool IsAccountsPane => SelectedPane?.Pane == SettingsPane.Accounts;
    public bool IsRemindersPane => SelectedPane?.Pane == SettingsPane.Reminders;
    public bool IsMessagesPane => SelectedPane?.Pane == SettingsPane.Messages;
    public bool IsGeneralPane => SelectedPane?.Pane == SettingsPane.General;
    public void Dispose()
    {
        Accounts.Dispose();
        Reminders.Dispose();
    }

    partial void OnSelectedPaneChanged(PaneItem value)
    {
        // A null selection is replaced with the first section so one pane is always shown.
        if (value is null) SelectedPane = Panes[0];
    }
}
