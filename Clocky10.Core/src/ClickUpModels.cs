using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clocky10.Core;

/// <summary>
/// Identificador que ClickUp manda a veces como texto y a veces como número: se normaliza
/// siempre a texto, y así dos ids podrán usarse como clave de un diccionario sea cual sea el
/// tipo que llegó.
/// </summary>
[JsonConverter(typeof(FlexStringConverter))]
public sealed record FlexString(string Value)
{
    public override string ToString() => Value;

    /// <summary>Valor como fecha, cuando el campo es en realidad una marca de tiempo en milisegundos.</summary>
    public DateTimeOffset? DateFromMillis =>
        double.TryParse(Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var millis)
            ? DateTimeOffset.UnixEpoch.AddMilliseconds(millis)
            : null;
}

public sealed class FlexStringConverter : JsonConverter<FlexString>
{
    /// <summary>
    /// Integers that fit in a long are kept exactly. Other numbers go through double and are
    /// truncated, so 12.9 becomes "12". Null, bool or object tokens throw JsonException, which
    /// Decode reports as Decoding.
    /// </summary>
    public override FlexString Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.String => new FlexString(reader.GetString()!),
            JsonTokenType.Number => reader.TryGetInt64(out long n)
                ? new FlexString(n.ToString(System.Globalization.CultureInfo.InvariantCulture))
                : new FlexString(((long)reader.GetDouble()).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            _ => throw new JsonException("id no válido")
        };

    /// <summary>
    /// Always written back as a string, even when it arrived as a number.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, FlexString value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.Value);
}

public sealed record CUUser
{
    /// <summary>
    /// Required: a user object without id fails to deserialize instead of defaulting to 0.
    /// </summary>
    public required long Id { get; init; }
    public string? Username { get; init; }
    public string? Email { get; init; }
}

/// <summary>
/// With RespectRequiredConstructorParameters on, a response missing "user" is a Decoding error.
/// </summary>
internal sealed record CUUserResponse(CUUser User);

public sealed record CUTeam
{
    public required FlexString Id { get; init; }
    public required string Name { get; init; }
}
