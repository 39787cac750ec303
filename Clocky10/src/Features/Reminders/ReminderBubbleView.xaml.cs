using System.Windows.Controls;

namespace Clocky10.Features.Reminders;

/// <summary>
/// El contenido del globo de recordatorio; el botón por defecto depende de si hay una tarea en marcha.
/// </summary>
public partial class ReminderBubbleView : UserControl
{
    public ReminderBubbleView(ReminderBubbleViewModel model)
    {
        DataContext = model;
        InitializeComponent();
        // El botón primario es un solo movimiento hacia adelante, por eso el «Enter» le pertenece: el otro camino
        // del globo se deja al clic.
        ConfirmButton.IsDefault = model.IsActive;
        // Exactly one button is the default. When idle, Confirm is hidden, so Enter chooses a
        // task.
        ChooseButton.IsDefault = !model.IsActive;
    }
}
