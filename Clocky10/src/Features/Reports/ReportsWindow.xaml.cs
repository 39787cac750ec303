/*
 * Hosts the reports view model and supplies the UI operations it calls back into: opening the
 * entry editor as a dialog, asking for a CSV save path and showing an error box. The view model is
 * the DataContext and is disposed when the window closes. Row double-clicks go through the view
 * model's EditEntryCommand rather than opening the editor directly.
 */
using System.Windows;
using Clocky10.Core;
using Clocky10.Support;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace Clocky10.Features.Reports;

/// <summary>
/// Explorador de informes: lista las entradas, abre su editor y exporta a CSV.
/// </summary>
public partial class ReportsWindow : FluentWindow
{
    private readonly AppEnvironment _env;
    private readonly ReportsViewModel _model;

    public ReportsWindow(AppEnvironment env)
    {
        _env = env;
        // The error callback is synchronous, so the async message box is started and handed to
        // UiThread.Forget with a label instead of being awaited.
        _model = new ReportsViewModel(env, new ReportsActions(
            EditEntry: OpenEditor,
            AskSavePath: AskSavePath,
            ShowError: message => UiThread.Forget(ShowErrorAsync(message), "aviso de informes")));
        DataContext = _model;
        InitializeComponent();
        SourceInitialized += (_, _) => SystemThemeWatcher.Watch(this, WindowBackdropType.Mica, true);
        Closed += (_, _) => _model.Dispose();
    }

    private void OpenEditor(TimeEntry? entry)
    {
        Window editor = new EntryEditorWindow(_env, entry) { Owner = this };
        // ShowDialog blocks until the editor closes, so this callback returns only after the entry
        // was saved, deleted or cancelled.
        editor.ShowDialog();
    }

    private string? AskSavePath(string suggestedName)
    {
        Microsoft.Win32.SaveFileDialog dialog = new()
        {
            Title = "Exportar CSV", FileName = suggestedName, DefaultExt = ".csv",
            Filter = "CSV (separado por punto y coma)|*.csv", AddExtension = true, OverwritePrompt = true
        };
        // Cancelling yields null; passing this makes the dialog owned by the reports window.
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private async Task ShowErrorAsync(string message)
    {
        MessageBox box = new() { Owner = this, Title = "Informes", Content = message, CloseButtonText = "Aceptar" };
        await box.ShowDialogAsync();
    }

    // Doble clic en una fila abre el editor de su entrada.
    private void EntryRow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only the second click of a double-click on a row bound to an EntryItem acts; marking it
        // handled stops further processing of that click.
        if (e.ClickCount == 2 && sender is FrameworkElement { DataContext: EntryItem item })
        {
            e.Handled = true;
            _model.EditEntryCommand.Execute(item);
        }
    }
}
