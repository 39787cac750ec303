using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Clocky10.Features.Panel;

/// <summary>
/// El panel de tareas: el buscador, la lista de filas y el campo de la hora de inicio.
/// </summary>
public partial class MainPanelView : UserControl
{
    public MainPanelView()
    {
        InitializeComponent();

        // Al perder el foco, el campo de la hora de inicio se reescribe como HH:mm.
        DraftBox.LostKeyboardFocus += (_, _) => Model?.WriteDraftText();
    }

    private PanelViewModel? Model => DataContext as PanelViewModel;

    /// <summary>
    /// Al mostrar la ventana, el foco va al buscador para escribir sin apuntar con el ratón.
    /// </summary>
    public void FocusSearch()
    {
        // Focus moves logical focus and Keyboard.Focus moves keyboard focus. Both are called so
        // typing goes straight into the search box.
        SearchBox.Focus();
        Keyboard.Focus(SearchBox);
        // The caret goes to the end so new keystrokes add to the existing query rather than
        // landing in the middle of it.
        SearchBox.CaretIndex = SearchBox.Text.Length;
    }

    /// <summary>
    /// Mueve el foco al campo de la hora de inicio y deja todo su texto seleccionado, para sustituirlo
    /// escribiendo o reaprovecharlo con Ctrl+C / Ctrl+X.
    /// </summary>
    public void FocusDraft()
    {
        DraftBox.Focus();
        Keyboard.Focus(DraftBox);
        DraftBox.SelectAll();
    }

    /// <summary>Si el foco está en el campo de la hora de inicio.</summary>
    public bool IsDraftFocused => DraftBox.IsKeyboardFocusWithin;

    /// <summary>
    /// Desplaza la lista hasta dejar <paramref name="row"/> a la vista; con la primera fila, la
    /// lista vuelve arriba del todo.
    /// </summary>
    public void ScrollTo(PanelRow row) =>
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            // This runs at Loaded priority, after layout, so containers for freshly built rows
            // already exist. If the row still has no container, nothing scrolls.
            if (ReferenceEquals(row, Model?.Rows.FirstOrDefault()))
            {
                RowsScroll.ScrollToTop();
                return;
            }

            (RowsList.ItemContainerGenerator.ContainerFromItem(row) as FrameworkElement)?.BringIntoView();
        });

    private Point? _lastMouse;

    /// <summary>
    /// Pasa la selección por encima de una fila, pero solo cuando se mueve el ratón: si la lista
    /// se desplaza o se reordena con el cursor quieto, no roba la selección de la fila elegida
    /// con el teclado.
    /// </summary>
    private void Row_MouseMove(object sender, MouseEventArgs e)
    {
        var pos = e.GetPosition(this);
        // _lastMouse starts as null, so the first move always hovers. Afterwards an event at the
        // same position is ignored.
        if (_lastMouse == pos)
        {
            return;
        }

        _lastMouse = pos;

        if ((sender as FrameworkElement)?.DataContext is PanelRow row)
        {
            Model?.Hover(row);
        }
    }

    private void Row_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is PanelRow row)
        {
            Model?.Click(row);
        }
    }
}
