using System.Globalization;
using System.Text;

namespace Clocky10.Core;

/// <summary>
/// Búsqueda difusa de tareas: varias palabras las filtran y las coincidencias mejor
/// valoradas suben (empieza por la palabra › es palabra entera › contiene › aparece en
/// cliente/lista/espacio), con un plus por uso reciente.
/// </summary>
public static class TaskSearch
{
    /// <summary>Minúsculas, sin acentos ni diéresis, para comparar nombres sin trampas.</summary>
    public static string Normalize(string s)
    {
        // FormKD splits accented letters into a base letter plus separate marks, and also breaks
        // compatibility forms apart, so the filter below can drop the marks.
        var decomposed = s.Normalize(NormalizationForm.FormKD);
        var noMarks = new StringBuilder(decomposed.Length);
        foreach (char c in decomposed)
        {
            var cat = CharUnicodeInfo.GetUnicodeCategory(c);
            // NonSpacingMark: los acentos que la descomposición separó; el resto se conserva.
            if (cat != UnicodeCategory.NonSpacingMark) noMarks.Append(c);
        }
        // Recomposes what remains and lowercases with the invariant culture, so matching does not
        // depend on the user's locale.
        return noMarks.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    /// <summary>
    /// Filtra y ordena las tareas por la consulta. Con la consulta vacía devuelve las
    /// primeras de la lista, en su orden. recentIds es el uso reciente, el más reciente
    /// primero.
    /// </summary>
    public static IReadOnlyList<TaskRef> Search(
        string query,
        IEnumerable<TaskRef> tasks,
        ClientLevel level,
        IReadOnlyList<string>? recentIds = null,
        int limit = 50)
    {
        // Splitting on null separators splits on whitespace. A blank query yields no terms and
        // returns the first `limit` tasks unfiltered.
        var terms = Normalize(query).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length == 0) return tasks.Take(limit).ToList();

        var recentRank = new Dictionary<string, int>();
        if (recentIds != null)
        {
            // If an id repeats, TryAdd keeps its first and most recent position.
            for (int i = 0; i < recentIds.Count; i++) recentRank.TryAdd(recentIds[i], i);
        }

        var scored = new List<(TaskRef task, int score)>();
        foreach (var t in tasks)
        {
            var name = Normalize(t.Name);
            // The context covers client, list and space names, so a term found only there still
            // keeps the task, at the lowest score.
            var context = Normalize(string.Join(" ",
                t.Location.ClientName(level), t.Location.ListName ?? "", t.Location.SpaceName ?? ""));

            int score = 0;
            bool matchesAll = true;
            // Los términos de la consulta ya vienen normalizados.
            foreach (var term in terms)
            {
                // Every term must match somewhere, and the first term that fails drops the task.
                if (name.StartsWith(term, StringComparison.Ordinal)) score += 30;
                else if (name.Contains(" " + term, StringComparison.Ordinal)) score += 20;
                else if (name.Contains(term, StringComparison.Ordinal)) score += 10;
                else if (context.Contains(term, StringComparison.Ordinal)) score += 5;
                else { matchesAll = false; break; }
            }
            if (!matchesAll) continue;

            // Recency bonus is 15 for the most recent task and one less per position, with nothing
            // from the 16th on. Rank 3 adds 12.
            if (recentRank.TryGetValue(t.Id, out var rank)) score += Math.Max(0, 15 - rank);
            scored.Add((t, score));
        }

        // Empate: gana el nombre más corto.
        return scored
            .OrderByDescending(x => x.score)
            .ThenBy(x => new StringInfo(x.task.Name).LengthInTextElements)
            .Take(limit)
            .Select(x => x.task)
            .ToList();
    }
}
