/*
 * Describes the saved window-state JSON: a version number plus a list pairing session identifiers
 * with process identities.
 */
using System.Text.Json.Serialization;

namespace SytaRio.Services.Engine;

internal sealed record EngineUiWindow(Guid SessionId, EngineProcessIdentity Process);

internal sealed record EngineWindowState(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("windows")]
    IReadOnlyList<EngineUiWindow> Windows);
