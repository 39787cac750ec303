using System.Windows;
using System.Windows.Threading;
using Clocky10.Support;
using Wpf.Ui.Appearance;

namespace Clocky10;

/// <summary>
/// Punto de entrada: garantiza una sola instancia, instala las guardas de errores y crea la
/// raíz de composición (<see cref="AppEnvironment"/>).
/// </summary>
public partial class App : Application
{
    /// <summary>La raíz de composición: el resto de la app la alcanza por aquí.</summary>
    public AppEnvironment Env { get; private set; } = null!;

    private SingleInstance? _instance;

    /// <summary>
    /// Arranque. Si ya hay otra instancia viva, esta solo la despierta (o, con
    /// <c>--test-reminder</c>, le pide lanzar un recordatorio de prueba) y se cierra.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // The flag is read before the single-instance check, because a second launch has to pass
        // it on to the running copy.
        base.OnStartup(e);
        var testReminder = e.Args.Any(a =>
            string.Equals(a, "--test-reminder", StringComparison.OrdinalIgnoreCase));

        // Null means another copy holds the mutex. This process then only signals and quits,
        // before any handler or Env exists, so OnExit finds Env null.
        _instance = SingleInstance.TryAcquire();
        if (_instance == null)
        {
            SingleInstance.Signal(testReminder);
            Shutdown();
            return;
        }

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            ActivityLog.Write("tarea sin observar → " + args.Exception.GetBaseException().Message);
            // Marking it observed keeps the exception from escalating; it ends up only in the log.
            args.SetObserved();
        };

        ApplicationThemeManager.ApplySystemTheme(true);
        Env = new AppEnvironment();
        // Listening starts only after Env is built, since both callbacks reach into Env.Tray and
        // Env.Reminders.
        _instance.Listen(Dispatcher, () => Env.Tray.ShowMain(),
                         () => Env.Reminders.Fire());

        if (testReminder)
        {
            // Fired one second later instead of inline, so it runs after OnStartup has returned.
            UiThread.After(TimeSpan.FromSeconds(1), () => Env.Reminders.Fire());
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Env is disposed before the mutex is released, so the instance stays claimed while
        // windows close.
        Env?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Guarda de último recurso: redirige toda excepción del hilo de UI al registro y evita
    /// que tumbe la app. Convertir un crash visible en una entrada de log.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        ActivityLog.Write($"error sin capturar → {e.Exception.GetType().Name}: {e.Exception.Message}\n" +
            e.Exception.StackTrace);
        // Handled keeps the dispatcher running, so the app goes on in whatever state the failed
        // handler left behind.
        e.Handled = true;
    }
}
