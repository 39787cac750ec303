using Clocky10.Core;
using Clocky10.Features.Panel;
using Clocky10.Features.Tray;
using Clocky10.Services;
using Clocky10.Support;
using Wpf.Ui.Controls;

namespace Clocky10;

/// <summary>
/// La raíz de composición: los servicios se crean aquí, una sola vez, y se inyectan en las
/// vistas. No es un contenedor global, pero nadie resuelve servicios «por lo bajo» fuera de
/// este objeto.
/// </summary>
public sealed class AppEnvironment : IDisposable
{
    public AppSettings Settings { get; }
    public AccountStore Accounts { get; }

    /// <summary>El reloj: el único dueño de lo registrado. Hablar con `Store` por fuera
    /// saltaría el aviso de cambios y dejaría las vistas desactualizadas.</summary>
    public IEntryStore Store { get; }

    public TimeTracker Tracker { get; }
    public TaskRepository Repo { get; }
    public ClickUpSyncService Sync { get; }
    public ReminderScheduler Reminders { get; }
    public HiddenTasksService Hidden { get; }
    public WindowManager Windows { get; }
    public TrayIconController Tray { get; }

    private readonly GlobalHotKey? _hotKey;

    /// <summary>El atajo que quedó de pie, para decírselo a la persona.</summary>
    public string? HotKeyDescription => _hotKey?.Description;

    public AppEnvironment()
    {
        // Order matters. Settings feeds Accounts, Repo, Sync and Reminders, and Store must exist
        // before Tracker wraps it.
        Settings = new AppSettings();
        Accounts = new AccountStore(Settings);
        Store = new JsonEntryStore(null, "entries.json");

        Tracker = new TimeTracker(Store);
        Repo = new TaskRepository(Settings, Accounts);
        Sync = new ClickUpSyncService(Settings, Tracker, Repo);
        Reminders = new ReminderScheduler(Settings, Tracker);
        Hidden = new HiddenTasksService(Tracker);
        // Windows and Tray receive this while construction is still running. Anything assigned
        // below is not yet set inside their constructors.
        Windows = new WindowManager(this);
        Tray = new TrayIconController(this);
        Tray.PanelModel.HiddenView = new HiddenTasksView(new HiddenTasksViewModel(this));
        // The scheduler reaches the UI only through these delegates, so they can be wired only
        // once Tray exists.
        Reminders.Present = prompt => Tray.ShowReminder(prompt);
        Reminders.IsUIBusy = () => Tray.IsBusy;
        Sync.RemoteChange += text => Tray.ShowToast(text, SymbolRegular.Stopwatch20);

        // Ctrl+Alt (MOD_CONTROL | MOD_ALT) con T; si ya está tomado, con Espacio.
        _hotKey = GlobalHotKey.Register([(3u, 0x54u, "Ctrl+Alt+T"), (3u, 0x20u, "Ctrl+Alt+Espacio")],
                                        () => Tray.ToggleMain());
        // Null means neither combination could be registered. The app runs without a shortcut and
        // HotKeyDescription is null.
        if (_hotKey == null)
        {
            ActivityLog.Write("atajo global → ninguno disponible (Ctrl+Alt+T y Ctrl+Alt+Espacio ocupados)");
        }

        // Mover o renombrar el .exe no debe apagar el arranque en silencio.
        LaunchAtLogin.RefreshPathIfEnabled();
        // Not awaited, so the constructor returns before providers are refreshed. Failures go to
        // the "arranque" log label.
        UiThread.Forget(StartAsync(), "arranque");

        // Counted right after construction. With no providers, settings opens by itself 600 ms
        // later, after the constructor has returned.
        if (Repo.Providers.Count == 0)
        {
            UiThread.After(TimeSpan.FromMilliseconds(600), Windows.ShowSettings);
        }
    }

    private async Task StartAsync()
    {
        await Repo.RefreshAllAsync();
        // Polling waits for the first refresh to finish.
        Sync.PollNow();
    }

    /// <summary>
    /// Se llamó tras conectar o desconectar una cuenta: vuelve a armar los proveedores y deja
    /// que ClickUp cargue o suelte a su cliente conforme a lo decidido.
    /// </summary>
    public void ClickUpConnectionChanged()
    {
        // Providers are rebuilt before Sync reacts and before the refresh, so both see the new
        // set.
        Repo.RebuildProviders();
        Sync.AccountsChanged();
        UiThread.Forget(Repo.RefreshAllAsync(), "refrescar entornos");
    }

    public void Dispose()
    {
        // Teardown runs in reverse creation order, with Tray last.
        _hotKey?.Dispose();
        Windows.CloseAll();
        Tray.Dispose();
    }
}
