using System.Windows.Controls;
using System.Windows.Input;

namespace Clocky10.Features.Panel;

/// <summary>
/// La vista del cuadro para crear una tarea en ClickUp: un nombre y la lista donde crearla.
/// </summary>
public partial class NewTaskView : UserControl
{
    public NewTaskView() => InitializeComponent();

    public void FocusName()
    {
        NameBox.Focus();
        Keyboard.Focus(NameBox);
        // The caret goes to the end so typing extends any name already in the box.
        NameBox.CaretIndex = NameBox.Text.Length;
    }

    /// <summary>
    /// Si el desplegable de listas está abierto.
    /// </summary>
    public bool IsPickerOpen => ListPicker.IsDropDownOpen;
}
