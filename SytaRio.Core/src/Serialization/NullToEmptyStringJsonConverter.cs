/*
 * Turns a JSON null into an empty string on read, and writes a null string as an empty JSON
 * string, so neither direction yields null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SytaRio.Core.Serialization;

/// <summary>Reads a JSON null (or a missing string) as an empty string.</summary>
public sealed class NullToEmptyStringJsonConverter : JsonConverter<string>
{
    /// <summary>
    /// Without this, the serializer would hand back null itself and never call Read for a null
    /// token.
    /// </summary>
    public override bool HandleNull => true;

    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.Null ? string.Empty : reader.GetString() ?? string.Empty;

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value ?? string.Empty);
}
