using System.Text.Json;

namespace LicSrv.Licensing.Core;

/// <summary>
/// Serializer settings shared by the licensing formats (tokens, offline requests, canonical JSON).
/// Names are snake_case like the explicit names on the models; nulls are written, not skipped.
/// </summary>
public static class LicensingJson
{
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.General)
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            WriteIndented = false,
        };
        // Read-only, so no caller can change the shape of signed or exchanged JSON.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
