using System.Windows.Threading;
using Clocky10.Support;

namespace Clocky10;

/// <summary>
/// Garantiza una sola instancia y, además, cómo despertarla: un segundo lanzamiento le deja
/// una señal para que muestre su ventana en vez de abrir otra.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// The Local\ prefix scopes these names to the current session, so each logged-in user gets
    /// their own instance.
    /// </summary>
    private const string MutexName = @"Local\Clocky10.SingleInstance";
    private const string ShowEventName = @"Local\Clocky10.Show";
    private const string TestReminderEventName = @"Local\Clocky10.TestReminder";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _showEvent;
    private readonly EventWaitHandle _testEvent;
    private readonly List<RegisteredWaitHandle> _waits = new();

    private SingleInstance(Mutex mutex)
    {
        _mutex = mutex;
        // AutoReset: each Set releases one wait and clears itself, so one launch gives one
        // callback.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        _testEvent = new EventWaitHandle(false, EventResetMode.AutoReset, TestReminderEventName);
    }

    /// <summary>Devuelve null si ya hay otra instancia viva.</summary>
    public static SingleInstance? TryAcquire()
    {
        // Only the creator owns the mutex. When it already exists, this handle is not owned and is
        // dropped.
        var mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        if (createdNew)
        {
            return new SingleInstance(mutex);
        }

        mutex.Dispose();
        return null;
    }

    /// <summary>Despierta a la instancia que ya corre.</summary>
    public static void Signal(bool testReminder)
    {
        try
        {
            // This throws if the running copy has not created its events yet or has exited. The
            // signal is then lost without notice.
            using var handle = EventWaitHandle.OpenExisting(
                testReminder ? TestReminderEventName : ShowEventName);
            // Este proceso tiene el primer plano; se lo cede a la instancia viva para que
            // pueda traer su ventana al frente (-1: cualquier proceso).
            Native.AllowSetForegroundWindow(-1);
            handle.Set();
        }
        catch (WaitHandleCannotBeOpenedException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Atiende las señales de otras instancias en el hilo de UI.</summary>
    public void Listen(Dispatcher dispatcher, Action onShow, Action onTestReminder)
    {
        _waits.Add(ThreadPool.RegisterWaitForSingleObject(
            _showEvent, (_, _) => dispatcher.BeginInvoke(onShow), null, Timeout.Infinite, executeOnlyOnce: false));
        _waits.Add(ThreadPool.RegisterWaitForSingleObject(
            _testEvent, (_, _) => dispatcher.BeginInvoke(onTestReminder), null, Timeout.Infinite, executeOnlyOnce: false));
    }

    public void Dispose()
    {
        foreach (var wait in _waits)
        {
            // Waits are unregistered before their events are disposed.
            wait.Unregister(null);
        }

        _showEvent.Dispose();
        _testEvent.Dispose();
        try
        {
            // This throws ApplicationException when the calling thread doesn't own the mutex. That
            // is ignored, and the handle is disposed anyway.
            _mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
        }

        _mutex.Dispose();
    }
}
