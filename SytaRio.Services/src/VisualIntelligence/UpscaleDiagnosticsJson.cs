/*
 * Serializes upscale diagnostics to indented JSON with camelCase property names and camelCase enum
 * strings, using one shared options instance.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SytaRio.Services.VisualIntelligence;

public static class UpscaleDiagnosticsJson
{
    /// <summary>
    /// Relaxed escaping leaves non-ASCII text and HTML-sensitive characters unescaped.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    public static string Serialize(UpscaleDiagnostics diagnostics) =>
        JsonSerializer.Serialize(diagnostics, Options);
}
