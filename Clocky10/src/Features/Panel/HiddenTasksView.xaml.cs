using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Clocky10.Core;
using Clocky10.Services;
using Clocky10.Support;

namespace Clocky10.Features.Panel;

/// <summary>
/// La lista de tareas ocultas hoy. Desde ella se pueden volver a mostrar, abrir en ClickUp o
/// empezar.
/// </summary>
public partial class HiddenTasksView : UserControl
{
    public HiddenTasksView(HiddenTasksViewModel model)
    {
        // The model is set before InitializeComponent, so the bindings created by the XAML find it
        // as soon as they exist.
        DataContext = model;
        InitializeComponent();
    }

    /// <summary>
    /// Un clic en una fila empieza esa tarea.
    /// </summary>
    private void Row_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TaskRow row
            || DataContext is not HiddenTasksViewModel model)
        {
            return;
        }

        // Marked handled so the click stops at this row and does not bubble up to parent handlers.
        e.Handled = true;
        model.Start(row);
    }
}

/// <summary>
/// Las tareas ocultadas hoy, con las órdenes para volver a mostrarlas, abrirlas o empezarlas.
/// </summary>
public sealed partial class HiddenTasksViewModel : ObservableObject
{
    private readonly AppEnvironment _env;

    public HiddenTasksViewModel(AppEnvironment env)
    {
        _env = env;

        env.Hidden.PropertyChanged += OnChanged;
        env.Repo.PropertyChanged += OnChanged;
        env.Settings.PropertyChanged += OnChanged;

        Rebuild();
    }

    private PanelViewModel Panel => _env.Tray.PanelModel;

    public ObservableCollection<TaskRow> Tasks { get; } = [];

    public bool HasTasks => Tasks.Count > 0;

    /// <summary>Para el mensaje de estado vacío.</summary>
    public bool IsEmpty => Tasks.Count == 0;

    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the task list in Repo and the client level in Settings change the rows. Every
        // change in Hidden rebuilds.
        if (sender == _env.Repo && e.PropertyName != nameof(TaskRepository.Tasks))
        {
            return;
        }

        if (sender == _env.Settings && e.PropertyName != nameof(AppSettings.ClientLevel))
        {
            return;
        }

        Rebuild();
    }

    /// <summary>
    /// Relee las tareas ocultas. Si una sigue en <see cref="TaskRepository.Tasks"/>, se usa esa
    /// versión, que puede traer un nombre o un cliente más recientes.
    /// </summary>
    private void Rebuild()
    {
        var known = new Dictionary<string, TaskRef>();
        foreach (var task in _env.Repo.Tasks)
        {
            // TryAdd keeps the first task with a given Id, so a repeated Id does not throw.
            known.TryAdd(task.Id, task);
        }

        var level = _env.Settings.ClientLevel;
        Tasks.Clear();

        foreach (var snap in _env.Hidden.HiddenTasks)
        {
            // If a hidden task has left the repository, its saved snapshot is shown. The "hidden"
            // section makes each row Id "t-hidden-<task id>".
            Tasks.Add(new TaskRow(known.GetValueOrDefault(snap.Id) ?? snap, "hidden", level, false, true));
        }

        // Both values are computed from Tasks, so they must be announced by hand after every
        // rebuild.
        OnPropertyChanged(nameof(HasTasks)); OnPropertyChanged(nameof(IsEmpty));
    }

    [RelayCommand]
    private void Back() => Panel.BackToMainCommand.Execute(null);

    [RelayCommand]
    private void UnhideAll()
    {
        _env.Hidden.UnhideAll();
        Back();
    }

    [RelayCommand]
    private void Unhide(TaskRow? row)
    {
        if (row == null)
        {
            return;
        }

        _env.Hidden.Unhide(row.Task.Id);
        // Unhiding the last hidden task returns to the main panel instead of leaving this view
        // empty.
        if (_env.Hidden.Count == 0)
        {
            Back();
        }
    }

    [RelayCommand]
    private void Open(TaskRow? row)
    {
        // Rows whose task has no link are ignored.
        if (row == null || !row.CanOpen)
        {
            return;
        }

        _env.Tray.CloseMain();
        ClickUpLinks.Open(row.Task);
    }

    public void Start(TaskRow row)
    {
        _env.Tracker.Start(row.Task);
        _env.Tray.CloseMain();
    }
}
