using System.Globalization;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Clocky10.Core;
using Clocky10.Support;

namespace Clocky10.Features.Panel;

/// <summary>
/// Una fila de la lista del panel: una tarea, la cabecera de una sección («Hoy») o la
/// opción de crear una tarea nueva.
/// </summary>
public abstract partial class PanelRow : ObservableObject
{
    /// <summary>
    /// Si unas flechas pueden pararse en ella: las cabeceras solo anuncian una sección.
    /// </summary>
    public virtual bool IsSelectable => true;

    /// <summary>
    /// Estable entre refrescos, para que Up/Down no pierdan la posición en una ventana abierta.
    /// Lleva un prefijo según el tipo de fila.
    /// </summary>
    public abstract string Id { get; }

    /// <summary>Si es la fila seleccionada de la lista.</summary>
    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// La cabecera de una sección («Hoy»). Solo informa: las flechas no se paran en ella.
/// </summary>
public sealed class HeaderRow : PanelRow
{
    public HeaderRow(string title) => Title = title;

    public string Title { get; }

    /// <summary>
    /// The prefix keeps header Ids apart from task and create rows. Two headers with the same title
    /// share an Id.
    /// </summary>
    public override string Id => "h-" + Title;

    public override bool IsSelectable => false;
}

/// <summary>
/// Una fila de tarea. Envuelve la <see cref="TaskRef"/> sin mutarla.
/// </summary>
public sealed partial class TaskRow : PanelRow
{
    public TaskRow(TaskRef task, string section, ClientLevel level, bool isCurrent = false, bool isHidden = false)
    {
        Task       = task;
        Section    = section;
        IsCurrent  = isCurrent;
        // Setting the field bypasses the generated setter, so no change notification fires during
        // construction.
        _isHidden  = isHidden;
        // Client name and brush are fixed at the given level. A change of level needs new rows,
        // which is why the hidden view rebuilds on ClientLevel.
        ClientName = task.Location.ClientName(level);
        ClientBrush = Design.BrushFor(task.Location.ClientKey(level));
        Due        = DueLabel.Make(task);
        CanOpen    = ClickUpLinks.CanOpen(task);
    }

    public TaskRef Task { get; }

    /// <summary>
    /// Qué sección del panel representa esta fila. Una misma tarea puede salir en varias
    /// secciones, y el ID de ClickUp solo no distingue la fila de una sección de la de otra.
    /// </summary>
    public string Section { get; }

    /// <summary>
    /// For example, section "hidden" and task "abc" give "t-hidden-abc", so the same task in two
    /// sections keeps two distinct Ids.
    /// </summary>
    public override string Id => "t-" + Section + "-" + Task.Id;

    public string Name       => Task.Name;
    public string ClientName { get; }
    public Brush ClientBrush { get; }

    /// <summary>
    /// Si esta fila es la tarea en curso.
    /// </summary>
    public bool IsCurrent { get; }

    public DueLabel? Due     { get; }
    public bool      HasDue  => Due != null;
    /// <summary>
    /// Uppercased with the current culture. It is empty when there is no due date.
    /// </summary>
    public string    DueText => Due?.Text.ToUpper(CultureInfo.CurrentCulture) ?? "";
    /// <summary>
    /// A task without a due date counts as Rest urgency.
    /// </summary>
    public DueUrgency DueUrgency => Due?.Urgency ?? DueUrgency.Rest;

    /// <summary>
    /// Si la tarea se puede abrir en ClickUp.
    /// </summary>
    public bool CanOpen { get; }

    /// <summary>
    /// El texto de ayuda del botón para ocultar la tarea hoy o volver a mostrarla.
    /// </summary>
    public string HideTooltip => IsHidden ? "Volver a mostrar hoy" : "Ocultar hoy (Ctrl+Supr)";

    /// <summary>Si la enseña la vista de ocultas (<see cref="HiddenTasksView" />), y no la lista principal.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HideTooltip))]
    private bool _isHidden;
}

/// <summary>
/// «Nueva tarea»: la opción que lleva al cuadro <see cref="NewTaskView" />, donde se escribe el
/// nombre y se elige la lista.
/// </summary>
public sealed class CreateRow : PanelRow
{
    public CreateRow(string name) => Name = name;

    /// <summary>
    /// El nombre de partida de la tarea nueva; vacío si no hay ninguno.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// With an empty name the Id is just "c-".
    /// </summary>
    public override string Id => "c-" + Name;

    /// <summary>
    /// An empty name shows the generic label instead of quoting a name.
    /// </summary>
    public string Text => Name.Length > 0 ? $"Crear «{Name}»" : "Nueva tarea…";
}
