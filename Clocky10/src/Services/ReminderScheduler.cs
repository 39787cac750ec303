using System.Windows.Threading;
using Clocky10.Core;
using Clocky10.Support;

namespace Clocky10.Services;

/// <summary>A reminder to show. "Idle" nudges when nothing is being tracked.</summary>
public sealed record ReminderPrompt(ReminderPrompt.PromptKind Kind, string Message, string? TaskName, TimeSpan Elapsed, TimeSpan SinceConfirmation)
{
    public enum PromptKind
    {
        Active = 0,
        Idle = 1,
    }
}

/// <summary>The cadence loop. Every 5s it decides whether a prompt is due and, if so, hands one to
/// <see cref="Present"/>. Prompts are only considered within work hours, while the UI is not busy and
/// while the system has been idle under 90 seconds. Idle (nothing being tracked) nudges only when enabled.</summary>
public sealed class ReminderScheduler
{
    private readonly AppSettings _settings;
    private readonly TimeTracker _tracker;
    private readonly ReminderMessagePicker _activePicker;
    private readonly ReminderMessagePicker _idlePicker;
    private readonly DispatcherTimer _timer;
    private DateTimeOffset? _lastPromptAt;

    /// <summary>Delivers the prompt and returns whether it was presented. Returns false → nothing happened, no prompt burned.</summary>
    public Func<ReminderPrompt, bool>? Present { get; set; }
    public Func<bool> IsUIBusy { get; set; } = () => false;

    public ReminderScheduler(AppSettings settings, TimeTracker tracker)
    {
        _settings = settings;
        _tracker = tracker;
        _activePicker = new ReminderMessagePicker(settings.ActiveMessages);
        _idlePicker = new ReminderMessagePicker(settings.IdleMessages);

        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(5) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    /// <summary>Forces a prompt now, ignoring the interval and the idle-reminder setting.</summary>
    public void Fire() => Prompt(force: true);

    private void Tick()
    {
        // A ReminderMinutes of zero or less turns reminders off. Fire skips every check in this
        // method.
        if (_settings.ReminderMinutes <= 0 || !_settings.IsWithinWorkHours() || IsUIBusy()) return;

        // After 90 seconds without input the user counts as away; the prompt waits until they
        // return.
        if (SystemIdleSeconds() >= 90) return;
        Prompt(force: false);
    }

    private void Prompt(bool force)
    {
        var interval = TimeSpan.FromMinutes(_settings.ReminderMinutes);
        var now = DateTimeOffset.Now;
        if (_tracker.Current is { } current)
        {
            // The interval counts from the latest of start, last confirmation and last prompt.
            // With 20 minutes, a 9:00 start and a 9:15 confirmation, the next prompt is due at
            // 9:35.
            var anchor = Latest(current.Start, current.LastConfirmedAt, _lastPromptAt);
            if (!force && now - anchor < interval) return;

            // Templates are re-read on each prompt, so edited messages apply without rebuilding
            // the picker.
            _activePicker.Templates = _settings.ActiveMessages;
            if (Present?.Invoke(new(ReminderPrompt.PromptKind.Active, Message: _activePicker.Next(current.Task.Name), TaskName: current.Task.Name, Elapsed: current.Duration(now), SinceConfirmation: _tracker.SinceLastConfirmation)) == true)
            {
                // Set only when Present returns true, so a declined prompt is retried on the next
                // 5-second tick.
                _lastPromptAt = now;
            }
        }
        else
        {
            if (!force && !_settings.RemindWhenIdle) return;
            // Counting from launch keeps an idle nudge from firing as soon as the app starts.
            var anchor = Latest(_launchedAt, _tracker.LastActivityEnd, _lastPromptAt);
            if (!force && now - anchor < interval) return;

            _idlePicker.Templates = _settings.IdleMessages;
            if (Present?.Invoke(new(ReminderPrompt.PromptKind.Idle, Message: _idlePicker.Next(null), TaskName: null, Elapsed: TimeSpan.Zero, SinceConfirmation: TimeSpan.Zero)) == true) _lastPromptAt = now;
        }
    }
    private readonly DateTimeOffset _launchedAt = DateTimeOffset.Now;
    /// <summary>
    /// Null values are skipped. first is never null, so there is always a result.
    /// </summary>
    private static DateTimeOffset Latest(DateTimeOffset first, params DateTimeOffset?[] others)
    {
        var latest = first;
        foreach (var other in others)
            if (other is { } value && value > latest) latest = value;
        return latest;
    }

    /// <summary>System-wide idle time in seconds: time since the user last moved the mouse, pressed a
    /// key, or touched anything, anywhere.</summary>
    public static double SystemIdleSeconds() => Native.IdleSeconds();
}
