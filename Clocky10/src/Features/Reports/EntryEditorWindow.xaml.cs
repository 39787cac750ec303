using System.Windows;
using Clocky10.Core;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace Clocky10.Features.Reports;

/// <summary>Ventana del editor de registros (crear/editar).</summary>
public partial class EntryEditorWindow : FluentWindow
{
    public EntryEditorWindow(AppEnvironment env, TimeEntry? entry)
    {
        var vm = new EntryEditorViewModel(env, entry);
        // Save and Delete close the window through this handler.
        vm.CloseRequested += Close;
        DataContext = vm;
        InitializeComponent();
        // The Mica backdrop waits for SourceInitialized, when the window handle exists.
        SourceInitialized += (_, _) =>
            SystemThemeWatcher.Watch(this, WindowBackdropType.Mica, true);
    }

    // Cancel closes without saving; IsCancel also routes Esc here.
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
