using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Clocky10.Core;
using Clocky10.Features.Panel;
using Clocky10.Features.Reminders;
using Clocky10.Services;
using Clocky10.Support;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using Microsoft.Win32;
using Color = System.Drawing.Color;
using Icon = System.Drawing.Icon;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;

namespace Clocky10.Features.Tray;

/// <summary>
/// The tray icon, its menu, the panel it opens and the bubbles shown beside it.
///
/// - A left click toggles the panel.
/// - A right click closes the panel and opens the menu.
/// - While a reminder bubble is showing, both clicks only shake it.
/// </summary>
public sealed class TrayIconController : IDisposable
{
    public PanelViewModel PanelModel { get; }
    public PanelWindow Panel { get; }

    private const SymbolRegular DefaultToastGlyph = (SymbolRegular)0xF191;
    private const SymbolRegular CompletedGlyph = (SymbolRegular)0xF299;
    private const SymbolRegular ReopenedGlyph = (SymbolRegular)0xF172;
    private const SymbolRegular DiscardedGlyph = (SymbolRegular)0xF34D;
    private const SymbolRegular ErrorGlyph = (SymbolRegular)0xF86A;

    private readonly AppEnvironment _env;
    private readonly TaskbarIcon _icon;
    private readonly ContextMenu _menu = new();
    private readonly BubbleController _bubble = new();

    private Icon? _currentIcon;
    private enum BubbleKind { Reminder, Toast }

    // The key of the last rendered icon: the icon is only rebuilt when its state changes, the
    // tooltip is refreshed on every tick.
    private string? _iconKey;
    private string? _lastTooltip;
    private string? _lastTaskId;
    private BubbleKind? _bubbleKind;

    public bool IsBusy => Panel.IsShown || _bubble.IsShown;
    public bool IsReminderVisible => _bubble.IsShown && _bubbleKind == BubbleKind.Reminder;

    public TrayIconController(AppEnvironment env)
    {
        _env = env;

        PanelModel = new PanelViewModel(env.Tracker, env.Repo, env.Settings, env.Hidden, env.Accounts, new PanelActions(
            CloseMain,
            () => { CloseMain(); env.Windows.ShowReports(); },
            () => { CloseMain(); env.Windows.ShowSettings(); },
            t => { CloseMain(); ClickUpLinks.Open(t); },
            CompleteCurrent,
            DiscardCurrent));
        Panel = new PanelWindow(PanelModel);

        // This runs for every bubble, toasts included, so closing one always clears the kind and
        // unblocks the windows.
        _bubble.Closed += () => { _bubbleKind = null; _env.Windows.SetBlocked(false, null); };

        _icon = new TaskbarIcon
        {
            ToolTipText = "Clocky10",
            NoLeftClickDelay = true,
            // The menu opens on right click; the left click is handled below and toggles the panel.
            MenuActivation = PopupActivationMode.RightClick,
            ContextMenu = _menu
        };
        _icon.TrayLeftMouseUp += (_, _) => OnLeftClick();
        _icon.PreviewTrayContextMenuOpen += OnPreviewContextMenu;
        _menu.PreviewKeyDown += OnMenuKeyDown;

        UpdateIcon();
        _icon.ForceCreate(false);

        env.Tracker.PropertyChanged += OnTrackerChanged;
        env.Accounts.PropertyChanged += (_, _) => { _iconKey = null; UpdateIcon(); };
        env.Settings.PropertyChanged += (_, e) =>
        {
            // Only the tooltip depends on these settings; the icon stays as it is.
            if (e.PropertyName is nameof(AppSettings.ShowTaskInMenuBar)
                or nameof(AppSettings.MenuBarMaxChars))
                UpdateTooltip();
        };
        // Changing the system theme repaints the icon with the right contrast for the taskbar.
        SystemEvents.UserPreferenceChanged += OnSystemPreferenceChanged;
        // A change of resolution or scale changes the icon size.
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        // Seeded here so that the first change of Current is compared with the task running at
        // startup.
        _lastTaskId = env.Tracker.Current?.Task.Id;
    }

    // ---- changes of the tracker and the theme

    private void OnTrackerChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(TimeTracker.Current):
            {
                UpdateIcon();
                // A reminder about the previous task no longer applies once the counter moves to
                // another one.
                string? taskId = _env.Tracker.Current?.Task.Id;
                if (taskId != _lastTaskId)
                {
                    _lastTaskId = taskId;
                    if (IsReminderVisible) CloseBubble();
                }
                break;
            }
            case nameof(TimeTracker.Now):
                UpdateTooltip();
                break;
        }
    }

    private void OnSystemPreferenceChanged(
        object sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category is UserPreferenceCategory.General
            or UserPreferenceCategory.Color
            or UserPreferenceCategory.VisualStyle)
            Application.Current?.Dispatcher.BeginInvoke(
                () => { _iconKey = null; UpdateIcon(); });
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e) =>
        Application.Current?.Dispatcher.BeginInvoke(() => { _iconKey = null; UpdateIcon(); });

    // ---- the icon and tooltip

    /// <summary>The environment shown: the account of the counter beats the selected one.</summary>
    private ClickUpAccount? ShownAccount
    {
        get
        {
            var store = _env.Accounts;
            // With a single account, no dot is drawn and no account name is added to the tooltip.
            if (!store.HasSeveral) return null;
            var task = _env.Tracker.Current?.Task;
            // The running ClickUp task's account wins. If that account is not found, the active
            // one is used instead.
            return (task is { Source: TaskSource.ClickUp } ? store.Account(task.AccountId) : null)
                   ?? store.Active;
        }
    }

    /// <summary>
    /// Rebuilds the icon when its state (running, account, taskbar shade, size) has changed,
    /// then refreshes the tooltip.
    /// </summary>
    private void UpdateIcon()
    {
        bool running = _env.Tracker.IsRunning;
        ClickUpAccount? account = ShownAccount;

        bool light = TrayIconRenderer.TaskbarIsLight();
        int iconSize = TrayIconRenderer.IconSize();

        // ColorIndex is part of the key, so recolouring an account rebuilds the icon even when its
        // id stays the same.
        string key = $"{running}|{account?.Id}-{account?.ColorIndex}|{light}|{iconSize}";
        // Handlers that must force a rebuild set _iconKey to null, so the next key never matches.
        if (key != _iconKey)
        {
            _iconKey = key;
            var icon = TrayIconRenderer.Render(running, account is not null ? Design.ColorFor(account) : null, light, iconSize);
            // The new icon is handed to the taskbar before the old one is disposed, so the taskbar
            // never holds a disposed icon.
            _icon.Icon = icon;
            _currentIcon?.Dispose();
            _currentIcon = icon;
        }
        UpdateTooltip();
    }

    private void UpdateTooltip()
    {
        ClickUpAccount? account = ShownAccount;
        string suffix = account is null ? "" : " · " + account.Name;

        string text;
        TimeEntry? current = _env.Tracker.Current;
        if (current != null)
        {
            string clock = DurationFormat.Clock(current.Duration(_env.Tracker.Now), false);
            // The task name is cut at MenuBarMaxChars but never below 40 characters, whatever the
            // setting says.
            text = (_env.Settings.ShowTaskInMenuBar
                       ? Truncate(current.Task.Name, Math.Max(_env.Settings.MenuBarMaxChars, 40)) + " · "
                       : "")
                   + clock + suffix;
        }
        else
        {
            text = "Clocky10 · Sin contador activo" + suffix;
        }

        // Windows cuts tray tooltips at 127 characters.
        if (text.Length > 127) text = text[..126] + "…";
        // The tooltip is set on every tick, so identical text is skipped to avoid redundant
        // updates to the icon.
        if (text == _lastTooltip) return;
        _lastTooltip = text;
        _icon.ToolTipText = text;
    }

    /// <summary>
    /// The result never exceeds n characters once n is 2 or more: with n = 10, a 15-character name
    /// keeps 9 characters plus the ellipsis. Trailing spaces are trimmed before the ellipsis.
    /// </summary>
    private static string Truncate(string s, int n) =>
        s.Length > n ? s[..Math.Max(1, n - 1)].TrimEnd() + "…" : s;

    // ---- the two clicks

    private void OnLeftClick()
    {
        // While a reminder is showing, the click shakes it instead.
        if (IsReminderVisible) { _bubble.Nudge(); return; }
        // The click that has just closed the panel must not reopen it.
        if (Panel.ClosedRecently) return;
        ToggleMain();
    }

    private void OnPreviewContextMenu(object sender, RoutedEventArgs e)
    {
        // Marking the event handled stops the menu from opening while a reminder is up.
        if (IsReminderVisible) { e.Handled = true; _bubble.Nudge(); return; }
        CloseMain();
        // The menu is rebuilt on every open: the counter and the accounts can change meanwhile.
        BuildMenu();
    }

    private void BuildMenu()
    {
        _menu.Items.Clear();
        var tracker = _env.Tracker;
        var accounts = _env.Accounts;

        if (tracker.IsRunning)
        {
            _menu.Items.Add(Item("Parar contador", () => tracker.Stop(null, ChangeCause.Local)));
            _menu.Items.Add(Item("Completar tarea", CompleteCurrent));
            _menu.Items.Add(new Separator());
        }

        if (accounts.HasSeveral)
        {
            _menu.Items.Add(new MenuItem { Header = "Entorno", IsEnabled = false });
            string? active = accounts.Active?.Id;
            for (int i = 0; i < accounts.Accounts.Count; i++)
            {
                var acc = accounts.Accounts[i];
                var entry = Item(acc.Name, () => accounts.SetActive(acc.Id));
                entry.Icon = new System.Windows.Shapes.Ellipse
                {
                    Width = 10, Height = 10,
                    Fill = Design.BrushFor(acc, 1.0)
                };
                entry.IsCheckable = false;  // the icon is the colour, a check changes its column
                entry.IsChecked = acc.Id == active;
                if (i < 9) entry.InputGestureText = $"Ctrl+{i + 1}";
                _menu.Items.Add(entry);
            }
            _menu.Items.Add(new Separator());
        }

        _menu.Items.Add(Item("Nueva tarea…", () => ShowMain(newTask: true)));
        _menu.Items.Add(Item("Informes", () => _env.Windows.ShowReports()));
        _menu.Items.Add(Item("Sincronizar con ClickUp", Sync));
        _menu.Items.Add(Item("Ajustes…", () => _env.Windows.ShowSettings(), "Ctrl+,"));
        _menu.Items.Add(new Separator());
        _menu.Items.Add(Item("Salir de Clocky10", () => Application.Current.Shutdown()));
    }

    private static MenuItem Item(string title, Action action, string? gesture = null)
    {
        var item = new MenuItem { Header = title };
        if (gesture != null) item.InputGestureText = gesture;
        item.Click += (_, _) => action();
        return item;
    }

    private void OnMenuKeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl alone counts; Ctrl+Shift+1 and similar combinations are ignored.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        // Ctrl+1 to Ctrl+9 map to indexes 0 to 8, matching the gesture text shown on the first
        // nine accounts.
        int index = e.Key switch
        {
            >= Key.D1 and <= Key.D9 => e.Key - Key.D1,
            >= Key.NumPad1 and <= Key.NumPad9 => e.Key - Key.NumPad1,
            _ => -1
        };
        // A digit beyond the number of accounts does nothing, and the key is left unhandled.
        if (index < 0 || index >= _env.Accounts.Accounts.Count) return;
        e.Handled = true;
        _menu.IsOpen = false;
        _env.Accounts.SetActive(_env.Accounts.Accounts[index].Id);
    }

    // ---- commands shared by the menu and the panel

    /// <summary>A manual sync: refreshes all the data and polls the running counter at once.</summary>
    private void Sync()
    {
        UiThread.Forget(_env.Repo.RefreshAllAsync(), "sincronizar");
        _env.Sync.PollNow();
    }

    public void CompleteCurrent()
    {
        // The task is read before Stop, because the tracker no longer has a Current once stopped.
        TaskRef? task = _env.Tracker.Current?.Task;
        if (task == null) return;
        _env.Tracker.Stop(null, ChangeCause.Local);
        CloseMain();
        UiThread.Forget(CompleteAsync(task), "completar");
    }

    private async Task CompleteAsync(TaskRef task)
    {
        try
        {
            TaskRef after = await _env.Repo.CompleteAsync(task);
            ActivityLog.Write(
                $"completar {task.Id} «{task.Name}» → {after.Status ?? "?"} " +
                $"({after.StatusType ?? "?"})");

            // A recurring task is reopened by ClickUp shortly after it has been completed.
            await Task.Delay(TimeSpan.FromSeconds(3));
            TaskRef? reopened = await _env.Repo.CheckReopenedAsync(task);
            if (reopened != null)
            {
                ActivityLog.Write("  reabierta por ClickUp (periódica), vence "
                    + (reopened.DueDate?.ToString("O", CultureInfo.InvariantCulture) ?? "sin fecha"));
                string when = reopened.DueDate is { } due
                    ? " · vuelve el " + due.ToLocalTime().ToString("d MMM", CultureInfo.CurrentCulture).Replace(".", "")
                    : "";
                ShowToast("Completada (periódica)" + when + ": " + task.Name, ReopenedGlyph, important: true);
                return;
            }
            ShowToast("Completada: " + task.Name, CompletedGlyph, important: true);
        }
        catch (Exception ex)
        {
            ActivityLog.Write($"completar {task.Id} «{task.Name}» → ERROR {ex.Message}");
            ShowToast(
                $"No se pudo completar «{task.Name}»: {ex.Message}",
                ErrorGlyph,
                important: true);
        }
    }

    public void DiscardCurrent()
    {
        // The entry is kept before Discard so the toast can still name its task and duration.
        TimeEntry? entry = _env.Tracker.Current;
        if (entry == null) return;
        _env.Tracker.Discard(ChangeCause.Local);
        CloseMain();
        // Once the panel has closed, so that the toast does not land on top of it.
        UiThread.After(TimeSpan.FromMilliseconds(250), () => ShowToast(
            "Descartado: " + DurationFormat.Short(entry.Duration(null)) + " de " + entry.Task.Name,
            DiscardedGlyph,
            false));
    }

    // ---- the popup windows: panel and reminder bubble

    public void ToggleMain()
    {
        if (IsReminderVisible) { _bubble.Nudge(); return; }
        if (Panel.IsShown) { CloseMain(); return; }
        ShowMain();
    }

    public void ShowMain(bool newTask = false)
    {
        if (IsReminderVisible) { _bubble.Nudge(); return; }
        // Any toast is closed so it does not sit beside the panel.
        CloseBubble();
        PanelModel.PrepareForOpen(newTask);

        // The panel opens at once with the cached data and refreshes behind it when that data is
        // more than two minutes old.
        if (_env.Repo.LastRefresh is not { } last
            || DateTimeOffset.Now - last > TimeSpan.FromMinutes(2))
            UiThread.Forget(_env.Repo.RefreshAsync(), "refrescar");

        Panel.ShowPanel();
    }

    public void CloseMain() => Panel.HidePanel();

    /// <summary>The reminder bubble. Returns false when one is already on it.</summary>
    public bool ShowReminder(ReminderPrompt prompt)
    {
        if (IsReminderVisible) return false;
        CloseMain();

        var actions = new BubbleActions(
            () => { _env.Tracker.Confirm(); CloseBubble(); },
            () =>
            {
                // Confirm first, then open the panel once the bubble has gone.
                _env.Tracker.Confirm();
                CloseBubble();
                // The delay lets the bubble finish closing. ShowMain would otherwise still find
                // the reminder visible and only shake it.
                UiThread.After(TimeSpan.FromMilliseconds(150), () => ShowMain());
            },
            () => { _env.Tracker.Stop(null, ChangeCause.Local); CloseBubble(); },
            () => { CloseBubble(); CompleteCurrent(); },
            () =>
            {
                _env.Tracker.StopAtLastConfirmation();
                CloseBubble();
            },
            CloseBubble);

        var view = new ReminderBubbleView(
            new ReminderBubbleViewModel(prompt, _env.Tracker, actions));

        int seconds = _env.Settings.BubbleAutoDismissSeconds;
        // Zero or less means no auto-dismiss. Otherwise the timeout is at least 10 s: a setting of
        // 5 gives 10 s.
        TimeSpan? timeout = seconds > 0 ? TimeSpan.FromSeconds(Math.Max(10, seconds)) : null;
        _bubble.Show(view, timeout, true);
        _bubbleKind = BubbleKind.Reminder;
        // Other windows stay blocked until the bubble's Closed handler unblocks them; meanwhile,
        // trying to use them shakes the bubble.
        _env.Windows.SetBlocked(true, () => _bubble.Nudge());
        System.Media.SystemSounds.Asterisk.Play();
        return true;
    }

    public void ShowToast(string text, SymbolRegular symbol = DefaultToastGlyph, bool important = false)
    {
        if (IsReminderVisible) return;
        if (Panel.IsShown)
        {
            if (!important) return;  // a trivial toast does not call for the user's attention
            CloseMain();
            // The retry goes through the same checks, so a reminder shown in the meantime still
            // suppresses the toast.
            UiThread.After(TimeSpan.FromMilliseconds(200), () => ShowToast(text, symbol, important));
            return;
        }
        // Important toasts stay up 8 s, others 4 s.
        _bubble.Show(new ToastView(text, symbol), TimeSpan.FromSeconds(important ? 8 : 4), false);
        _bubbleKind = BubbleKind.Toast;
    }

    public void CloseBubble() => _bubble.Close(true);

    public void Dispose()
    {
        // SystemEvents are static and would keep this object alive and keep calling it after
        // disposal.
        SystemEvents.UserPreferenceChanged -= OnSystemPreferenceChanged;
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        // The tracker outlives this object and would keep repainting the disposed icon.
        _env.Tracker.PropertyChanged -= OnTrackerChanged;
        _bubble.Close(false);
        Panel.CloseForShutdown();
        _icon.Dispose();
        _currentIcon?.Dispose();
    }
}

/// <summary>
/// Draws the tray icon with System.Drawing: a stopwatch, filled while a counter runs and
/// outlined at rest, with a dot in the account's colour when there are several accounts. It is
/// drawn at the system's small-icon size, in a shade that contrasts with the taskbar.
/// </summary>
internal static class TrayIconRenderer
{
    private const int SM_CXSMICON = 49;

    /// <summary>
    /// Whether the taskbar is light, read from the registry value the system uses for its own
    /// light/dark switch.
    /// </summary>
    public static bool TaskbarIsLight()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key or value, or any value other than 1, counts as a dark taskbar.
            return key?.GetValue("SystemUsesLightTheme") is int v && v == 1;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The small-icon side in physical pixels for the primary monitor's scale, kept between 16
    /// and 64.
    /// </summary>
    public static int IconSize()
    {
        int size = Native.GetSystemMetrics(SM_CXSMICON);
        try
        {
            double scale = TrayPlacement.Primary().Scale;
            // The metric is asked for at the primary monitor's DPI: a scale of 1.5 asks for 144
            // DPI.
            int forDpi = Native.GetSystemMetricsForDpi(SM_CXSMICON, (uint)Math.Round(96d * scale));
            if (forDpi > 0) size = forDpi;
        }
        catch (EntryPointNotFoundException) { }  // older systems keep the unscaled metric
        // The result stays between 16 and 64; the geometry in Render is written for that range.
        return Math.Clamp(size, 16, 64);
    }

    public static Icon Render(bool running, System.Windows.Media.Color? accountColor, bool lightTaskbar, int size)
    {
        using var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.Clear(Color.Transparent);

            // Light face on a dark taskbar, dark face on a light one.
            Color face = lightTaskbar ? Color.FromArgb(255, 28, 28, 28) : Color.White;
            Color rim = lightTaskbar ? Color.FromArgb(255, 243, 243, 243) : Color.FromArgb(255, 32, 32, 32);
            float s = size;
            // At 16 px this gives 1.33 px, and at 32 px 2.67 px.
            float stroke = Math.Max(1.25f, s / 12f);   // the glyph's stroke has to survive 16 px
            float cx = s / 2f, cy = s * 0.56f;          // the center, below midpoint: room for the winder
            float r = s * 0.36f;
            var faceRect = new System.Drawing.RectangleF(cx - r, cy - r, 2f * r, 2f * r);

            using (var winder = new SolidBrush(face))
            {
                // The winder above the case and its stem.
                float w = s * 0.26f;
                float wy = Math.Max(1.5f, s * 0.09f);
                g.FillRectangle(winder, cx - w / 2f, s * 0.04f, w, wy);
                // The stem runs from the middle of the winder to half a winder height inside the
                // case, so they join without a gap.
                g.FillRectangle(winder, cx - stroke / 2f, s * 0.04f + wy * 0.5f, stroke, cy - r - s * 0.04f);
            }

            // The hand is fixed, a little past the top.
            const double HandAngle = 35 * Math.PI / 180;
            float hr = r * 0.62f;
            // The angle is measured clockwise from twelve o'clock, hence sine for x and minus
            // cosine for y.
            float tx = cx + (float)(Math.Sin(HandAngle) * hr);
            float ty = cy - (float)(Math.Cos(HandAngle) * hr);

            if (running)
            {
                using var clockFace = new SolidBrush(face);
                g.FillEllipse(clockFace, faceRect);
                using var hand = new Pen(rim, stroke)
                {
                    StartCap = System.Drawing.Drawing2D.LineCap.Round,
                    EndCap = System.Drawing.Drawing2D.LineCap.Round
                };
                g.DrawLine(hand, cx, cy, tx, ty);
                using var hub = new SolidBrush(rim);
                g.FillEllipse(hub, cx - stroke, cy - stroke, 2f * stroke, 2f * stroke);
            }
            else
            {
                // At rest, the same face is only outlined, with the hand in the face's colour.
                using var outline = new Pen(face, stroke);
                // A pen is centred on its path, so shrinking the ellipse by one stroke keeps the
                // outline inside faceRect, the same area as the filled face.
                float inset = stroke / 2f;
                g.DrawEllipse(outline, faceRect.X + inset, faceRect.Y + inset,
                    faceRect.Width - stroke, faceRect.Height - stroke);
                using var hand = new Pen(face, stroke)
                {
                    StartCap = System.Drawing.Drawing2D.LineCap.Round,
                    EndCap = System.Drawing.Drawing2D.LineCap.Round
                };
                g.DrawLine(hand, cx, cy, tx, ty);
            }

            // The account's dot in the bottom-right corner, ringed in the rim's colour.
            if (accountColor is { } c)
            {
                float dot = s * 0.46f;
                float ring = Math.Max(1f, s / 16f);
                float dx = s - dot;
                float dy = s - dot;
                using var ringBrush = new SolidBrush(rim);
                // At 32 px, dot is 14.72 and ring is 2. The ring spans 15.28 to 32 and the dot
                // 17.28 to 30, so the dot sits inside the ring and the ring reaches the corner.
                g.FillEllipse(ringBrush, dx - ring, dy - ring, dot + ring, dot + ring);
                using var dotBrush = new SolidBrush(Color.FromArgb(255, c.R, c.G, c.B));
                g.FillEllipse(dotBrush, dx, dy, dot - ring, dot - ring);
            }
        }

        nint hIcon = bmp.GetHicon();
        try
        {
            // Icon.FromHandle does not own the handle; the clone does, so the handle from GetHicon
            // can be destroyed in finally without breaking the returned icon.
            using var icon = Icon.FromHandle(hIcon);
            return (Icon)icon.Clone();
        }
        finally
        {
            Native.DestroyIcon(hIcon);
        }
    }
}
