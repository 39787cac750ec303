namespace Clocky10.Core;

/// <summary>
/// Mensajes del recordatorio. «{tarea}» se sustituye por el nombre de la tarea; los
/// mensajes sin {tarea} son genéricos.
/// </summary>
public static class ReminderMessages
{
    /// <summary>
    /// Render replaces exactly this text, so templates must spell it the same way.
    /// </summary>
    public const string TaskPlaceholder = "{tarea}";

    public static IReadOnlyList<string> DefaultActive { get; } =
    [
        "¿Sigues con {tarea}?",
        "¿Aún con {tarea}?",
        "¿Sigues concentrado en {tarea}?",
        "¿Todavía con {tarea}?",
        "¿Continúas con {tarea}?",
        "¿{tarea} sigue en marcha?",
        "¿Seguimos contando para {tarea}?",
        "Un momento: ¿sigues en {tarea}?",
        "¿Sigue siendo {tarea} lo que tienes entre manos?",
        "¿Le sigues dando a {tarea}?",
        "¿Todo en orden con {tarea}?",
        "¿Mantenemos el foco en {tarea}?",
    ];

    public static IReadOnlyList<string> DefaultIdle { get; } =
    [
        "¿En qué estás ahora mismo?",
        "No hay ningún contador activo. ¿Empezamos uno?",
        "¿Qué tienes entre manos?",
        "¿Apuntamos este tiempo en alguna tarea?",
        "El contador está parado. ¿Con qué andas?",
    ];
}

/// <summary>
/// Reparte los mensajes sin repetir los últimos. Next acepta un Random inyectable o usa
/// Random.Shared.
/// </summary>
public sealed class ReminderMessagePicker
{
    /// <summary>
    /// Replacing the templates does not clear _recent, which keeps indices from the earlier list.
    /// </summary>
    public IReadOnlyList<string> Templates { get; set; }

    // Índices de los últimos mensajes elegidos.
    private readonly List<int> _recent = new();

    public ReminderMessagePicker(IReadOnlyList<string> templates)
    {
        this.Templates = templates;
    }

    /// <summary>Elige el siguiente mensaje renderizado con la tarea indicada.</summary>
    public string Next(string? task, Random? random = null)
    {
        var rng = random ?? Random.Shared;
        // An empty template list always falls back to DefaultActive, never to DefaultIdle.
        var pool = this.Templates.Count == 0 ? ReminderMessages.DefaultActive : this.Templates;
        // Capping at Count - 1 keeps at least one index free. With 12 templates the last 6 picks
        // are avoided, with 5 the last 2, and with 1 none.
        var half = Math.Min(pool.Count - 1, Math.Max(0, pool.Count / 2));
        // Índices evitados: la mitad más reciente del pool. Siempre queda al menos uno libre.
        var avoid = this._recent.Skip(Math.Max(0, this._recent.Count - half)).ToHashSet();

        var candidates = Enumerable.Range(0, pool.Count).Where(i => !avoid.Contains(i)).ToList();
        var idx = candidates.Count > 0 ? candidates[rng.Next(candidates.Count)] : 0;

        this._recent.Add(idx);
        // Only the last `half` picks are read, so 20 entries of history cover pools of up to 41
        // templates.
        if (this._recent.Count > 20)
            this._recent.RemoveRange(0, this._recent.Count - 20);

        return Render(pool[idx], task);
    }

    /// <summary>Reemplaza {tarea} por el nombre de la tarea (o texto genérico si es nulo).</summary>
    public static string Render(string template, string? task) =>
        template.Replace(ReminderMessages.TaskPlaceholder, task == null ? "tu tarea" : $"«{task}»");
}
