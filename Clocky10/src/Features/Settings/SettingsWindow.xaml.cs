using System.ComponentModel;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;

namespace Clocky10.Features.Settings;

/// <summary>
/// Ventana de configuración al estilo Windows 11: fondo Mica que sigue el
/// tema del sistema, y el contenido vuelve arriba al cambiar de pestaña.
/// </summary>
public partial class SettingsWindow : FluentWindow
{
    private readonly SettingsViewModel _model;

    public SettingsWindow(AppEnvironment env)
    {
        // The model exists before InitializeComponent so bindings resolve against it when the XAML
        // loads.
        _model = new SettingsViewModel(env, ConfirmAsync);
        DataContext = _model;
        InitializeComponent();
        // Hooked after InitializeComponent because the handler uses ContentScroll, a named XAML
        // element.
        _model.PropertyChanged += OnModelChanged;
        // The Mica backdrop needs the native window handle, which exists from SourceInitialized
        // on.
        SourceInitialized += (_, _) => SystemThemeWatcher.Watch(
            this, WindowBackdropType.Mica, true);
        // Unhooks and disposes on close so the sub-models drop their handlers on the shared
        // settings.
        Closed += (_, _) =>
        {
            _model.PropertyChanged -= OnModelChanged;
            _model.Dispose();
        };
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SettingsViewModel.SelectedPane))
            ContentScroll.ScrollToTop();
    }

    /// <summary>
    /// Las confirmaciones destructivas con el diálogo nativo de la app: el
    /// <see cref="MessageBox"/> del paquete Wpf.Ui, modal estilo Fluent con el
    /// botón de acción acentuado.
    /// </summary>
    private async Task<bool> ConfirmAsync(string title, string message, string confirmText)
    {
        var box = new MessageBox
        {
            Owner = this,
            Title = title,
            Content = message,
            PrimaryButtonText = confirmText,
            PrimaryButtonAppearance = ControlAppearance.Danger,
            CloseButtonText = "Cancelar",
        };
        // Only the primary button confirms; Cancel or closing the dialog returns false.
        return await box.ShowDialogAsync() == MessageBoxResult.Primary;
    }
}
