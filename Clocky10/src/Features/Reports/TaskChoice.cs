using Clocky10.Core;

namespace Clocky10.Features.Reports;

/// <summary>Una tarea seleccionable en el editor de registros (con su cliente).</summary>
public sealed record TaskChoice(string Id, string Label, TaskRef Task);
