namespace Clocky10.Features.Panel;

/// <summary>Qué vista enseña el panel.</summary>
public enum PanelMode
{
    /// <summary>La cabecera, el buscador y la lista de tareas.</summary>
    Main,
    /// <summary>El cuadro para crear una tarea (<see cref="NewTaskView"/>).</summary>
    NewTask,
    /// <summary>Las tareas ocultas hoy (<see cref="HiddenTasksView"/>).</summary>
    Hidden,
}

/// <summary>Qué muestra la cabecera de la tarea en marcha.</summary>
public enum HeaderMode
{
    /// <summary>El contador y sus botones.</summary>
    Normal,
    /// <summary>El editor de la hora de inicio.</summary>
    EditStart,
    /// <summary>La pregunta antes de descartar lo contado.</summary>
    ConfirmDiscard,
}

/// <summary>Dónde pide el modelo que vaya el foco del teclado.</summary>
public enum PanelFocus
{
    /// <summary>El buscador de la vista principal.</summary>
    Search,
    /// <summary>El nombre de la tarea nueva.</summary>
    NewTaskName,
    /// <summary>El campo HH:mm del editor de inicio.</summary>
    StartTime,
}
