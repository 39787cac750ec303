using System.Windows.Threading;

namespace Clocky10.Support;

/// <summary>Small helpers for running work on the UI thread.</summary>
internal static class UiThread
{
    /// <summary>Runs <paramref name="action"/> once after <paramref name="delay"/> on the current (UI) thread.</summary>
    public static void After(TimeSpan delay, Action action)
    {
        // DispatcherTimer binds to the calling thread's dispatcher, so call this from the UI
        // thread. The action then runs there.
        var timer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = delay,
        };
        timer.Tick += (_, _) =>
        {
            // Stopping first makes the timer fire once only, even if the action throws.
            timer.Stop();
            action();
        };
        timer.Start();
    }

    /// <summary>
    /// Fire-and-forget a task from async UI code (click handlers). Failures are written to the
    /// ActivityLog instead of being swallowed silently.
    /// </summary>
    public static async void Forget(this Task task, string? context = null)
    {
        // Every exception from the task is logged here with its type and message. When no context
        // is given, the label is "tarea".
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            ActivityLog.Write($"{context ?? "tarea"} → ERROR {ex.GetType().Name}: {ex.Message}");
        }
    }
}
