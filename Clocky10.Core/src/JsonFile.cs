using System.Text.Json;

namespace Clocky10.Core;

/// <summary>
/// Un valor guardado como JSON en un fichero.
/// </summary>
public sealed class JsonFile<T>(string path) where T : class
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public string Path { get; } = path;

    /// <summary>El valor guardado; null si el fichero falta o no se puede leer.</summary>
    public T? Load()
    {
        try
        {
            using var stream = File.OpenRead(Path);
            return JsonSerializer.Deserialize<T>(stream, Options);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Save(T value)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
        File.WriteAllBytes(Path, JsonSerializer.SerializeToUtf8Bytes(value, Options));
    }
}

/// <summary>
/// Las anotaciones guardadas en un fichero JSON del directorio de soporte, escrito a cada cambio.
/// </summary>
public sealed class JsonEntryStore : IEntryStore
{
    private readonly JsonFile<List<TimeEntry>> _file;
    private readonly List<TimeEntry> _entries;

    /// <param name="directory">null: <see cref="AppPaths.SupportDirectory"/>.</param>
    public JsonEntryStore(string? directory, string fileName)
    {
        _file = new JsonFile<List<TimeEntry>>(System.IO.Path.Combine(directory ?? AppPaths.SupportDirectory, fileName));
        _entries = _file.Load() ?? [];
    }

    public IReadOnlyList<TimeEntry> Entries => _entries;

    public void Upsert(TimeEntry entry)
    {
        var index = _entries.FindIndex(e => e.Id == entry.Id);
        if (index >= 0) _entries[index] = entry;
        else _entries.Add(entry);
        _file.Save(_entries);
    }

    public void Delete(Guid id)
    {
        if (_entries.RemoveAll(e => e.Id == id) > 0) _file.Save(_entries);
    }
}
