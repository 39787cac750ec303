/*
 * Builds the option lists for the reminder settings pane, each pairing a stored number with a
 * Spanish label, and exposes the settings directly for binding. It subscribes to the settings'
 * change notifications so the footer text follows the auto-dismiss value. Dispose removes that
 * handler; until then the settings object holds a reference to this view model through its event.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Clocky10.Services;

namespace Clocky10.Features.Settings;

/// <summary>
/// Pestaña Recordatorios: intervalo, cierre automático del bocadillo y franja
/// horaria. Las etiquetas de cada opción se resuelven aquí.
/// </summary>
public sealed partial class RemindersViewModel : ObservableObject, System.IDisposable
{
    private readonly AppEnvironment _env;

    public RemindersViewModel(AppEnvironment env)
    {
        _env = env;
        IntervalChoices = SettingsViewModel.WithCurrent(
            new[] { 0, 1, 2, 5, 10, 15, 20, 30, 45, 60, 90, 120 },
            Settings.ReminderMinutes, IntervalLabel);
        DismissChoices = SettingsViewModel.WithCurrent(
            new[] { 0, 30, 60, 90, 180, 300 },
            Settings.BubbleAutoDismissSeconds, DismissLabel);
        // Start hours run 0 to 23 and end hours 1 to 24, so an end of 24 is labelled "24:00" and a
        // range can reach midnight.
        StartHourChoices = Enumerable.Range(0, 24)
            .Select(h => new Choice<int>(h, HourLabel(h))).ToList();
        EndHourChoices = Enumerable.Range(1, 24)
            .Select(h => new Choice<int>(h, HourLabel(h))).ToList();

        Settings.PropertyChanged += OnSettingsChanged;
    }

    public AppSettings Settings => _env.Settings;

    public IReadOnlyList<Choice<int>> IntervalChoices { get; }
    public IReadOnlyList<Choice<int>> DismissChoices { get; }
    public IReadOnlyList<Choice<int>> StartHourChoices { get; }
    public IReadOnlyList<Choice<int>> EndHourChoices { get; }

    public string Footer => Settings.BubbleAutoDismissSeconds == 0
        ? "El bocadillo se queda abierto hasta que respondas. Mientras esté " +
          "abierto no saldrá ningún otro."
        : "El recordatorio sale como un bocadillo desde el icono de la bandeja. " +
          "Si no estás delante del ordenador, espera a que vuelvas. Nunca se " +
          "acumulan: si hay uno abierto, no sale otro.";

    [RelayCommand]
    private void TestReminder() => _env.Reminders.Fire();

    /// <summary>
    /// Footer is the only derived property and depends only on the auto-dismiss seconds, so changes
    /// to other settings raise nothing here.
    /// </summary>
    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppSettings.BubbleAutoDismissSeconds))
            OnPropertyChanged(nameof(Footer));
    }

    public void Dispose() => Settings.PropertyChanged -= OnSettingsChanged;

    /// <summary>
    /// Hours from 60 on; for example 90 gives "1,5 horas", 120 gives "2 horas", 45 gives "45
    /// minutos".
    /// </summary>
    internal static string IntervalLabel(int m) => m switch
    {
        0 => "Nunca",
        1 => "1 minuto",
        < 60 => $"{m} minutos",
        60 => "1 hora",
        _ => CommaDecimal(m / 60.0) + " horas",
    };

    /// <summary>
    /// Values below 60 stay in seconds. From 60 up they become minutes with a comma decimal: 30
    /// gives "30 segundos", 90 gives "1,5 minutos" and 300 gives "5 minutos".
    /// </summary>
    internal static string DismissLabel(int s) => s switch
    {
        0 => "Nunca",
        < 60 => $"{s} segundos",
        60 => "1 minuto",
        _ => CommaDecimal(s / 60.0) + " minutos",
    };

    /// <summary>
    /// Two-digit hour with invariant formatting, so 9 gives "09:00".
    /// </summary>
    private static string HourLabel(int h)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{h:00}:00");

    // Decimal con coma al estilo español: CA1305 obliga el culture explícito y
    // InvariantCulture da punto.
    private static string CommaDecimal(double value)
        => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
            .Replace('.', ',');
}
