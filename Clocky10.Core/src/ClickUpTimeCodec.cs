/*
 * Converters for a time entry and its response envelope. Reading buffers the value into a
 * JsonDocument, demands an object, and pulls each optional field through TolerantJson.TryGet, so
 * one malformed field becomes null instead of failing the entry. Only the id is mandatory. Writing
 * uses the same names, so output reads back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clocky10.Core;

internal sealed class CUTimeEntryConverter : JsonConverter<CUTimeEntry>
{
    public override CUTimeEntry Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value and advances the reader past it, as a converter's
        // Read must.
        using var doc = JsonDocument.ParseValue(ref reader);
        var obj = doc.RootElement;
        if (obj.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("Registro de tiempo no válido.");
        }

        // The key is the literal "id", independent of the naming policy; missing it throws instead
        // of yielding null.
        if (!obj.TryGetProperty("id", out var idValue))
        {
            throw new JsonException("Registro de tiempo sin id.");
        }

        // A JSON null id deserializes to null and gets the same error; a conversion failure
        // propagates uncaught.
        var id = idValue.Deserialize<FlexString>(options) ?? throw new JsonException("Registro de tiempo sin id.");

        // Field names come from the naming policy: with camelCase, TaskLocation is looked up as
        // "taskLocation"; with no policy, as "TaskLocation".
        return new CUTimeEntry
        {
            Id = id,
            Task = TolerantJson.TryGet<CUTimeEntryTask>(obj, TolerantJson.Name(options, nameof(CUTimeEntry.Task)), options),
            Start = TolerantJson.TryGet<FlexString>(obj, TolerantJson.Name(options, nameof(CUTimeEntry.Start)), options),
            Duration = TolerantJson.TryGet<FlexString>(obj, TolerantJson.Name(options, nameof(CUTimeEntry.Duration)), options),
            TaskLocation = TolerantJson.TryGet<CUTaskLocation>(obj, TolerantJson.Name(options, nameof(CUTimeEntry.TaskLocation)), options)
        };
    }

    public override void Write(Utf8JsonWriter writer, CUTimeEntry value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WritePropertyName("id");
        JsonSerializer.Serialize(writer, value.Id, options);
        WriteIfPresent(writer, options, nameof(CUTimeEntry.Task), value.Task);
        WriteIfPresent(writer, options, nameof(CUTimeEntry.Start), value.Start);
        WriteIfPresent(writer, options, nameof(CUTimeEntry.Duration), value.Duration);
        WriteIfPresent(writer, options, nameof(CUTimeEntry.TaskLocation), value.TaskLocation);
        writer.WriteEndObject();
    }

    private static void WriteIfPresent<T>(
        Utf8JsonWriter writer,
        JsonSerializerOptions options,
        string clrName,
        T? value)
        where T : class
    {
        // Null members are left out rather than written as null; Read treats absent and null the
        // same.
        if (value is null)
        {
            return;
        }

        writer.WritePropertyName(TolerantJson.Name(options, clrName));
        JsonSerializer.Serialize(writer, value, options);
    }
}

internal sealed class CUTimeEntryResponseConverter : JsonConverter<CUTimeEntryResponse>
{
    public override CUTimeEntryResponse Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("Respuesta no válida.");
        }

        // The envelope key is the literal "data", not passed through the naming policy.
        return new CUTimeEntryResponse(TolerantJson.TryGet<CUTimeEntry>(doc.RootElement, "data", options));
    }

    public override void Write(Utf8JsonWriter writer, CUTimeEntryResponse value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WritePropertyName("data");
        // Unlike the entry converter, a null Data is written out as "data": null.
        JsonSerializer.Serialize(writer, value.Data, options);
        writer.WriteEndObject();
    }
}
