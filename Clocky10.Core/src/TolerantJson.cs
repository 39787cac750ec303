using System.Text.Json;

namespace Clocky10.Core;

// Cada campo se saca por separado y, si falla, queda en null; un campo raro no
// acarrea a todo lo demás.
internal static class TolerantJson
{
    /// <summary>
    /// An absent property, JSON null, or a value that fails to deserialize all give null. Other
    /// exception types still propagate.
    /// </summary>
    public static T? TryGet<T>(JsonElement obj, string name, JsonSerializerOptions options)
        where T : class
    {
        if (!obj.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        try
        {
            return value.Deserialize<T>(options);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// With no naming policy the CLR name is used as is, e.g. "TaskLocation"; a snake_case-lower
    /// policy gives "task_location".
    /// </summary>
    public static string Name(JsonSerializerOptions options, string clrName) =>
        options.PropertyNamingPolicy?.ConvertName(clrName) ?? clrName;
}
