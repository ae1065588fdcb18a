namespace SytaRio.Core.Models;

/// <summary>
/// Why an astro session report does or does not carry an AI verdict.
/// </summary>
public sealed record AstroAiStatus(
    AstroAiState State,
    string ModelKey = "",
    string ModelSha256 = "",
    double Lambda = 0.0,
    string Reason = "")
{
    /// <summary>No AI work ran — no model installed, or the feature not requested.</summary>
    public static AstroAiStatus NotInstalled { get; } = new(AstroAiState.NotInstalled);

    /// <summary>The user switched AI verification off.</summary>
    public static AstroAiStatus Disabled { get; } = new(AstroAiState.Disabled);

    /// <summary>The model ran (or was declined) but its verdict could not be used.</summary>
    public static AstroAiStatus Failed(string reason) => new(AstroAiState.Failed, Reason: reason);

    /// <summary>True when the verdict influenced cull decisions.</summary>
    public bool Influenced => State == AstroAiState.Used && Lambda > 0.0;

    /// <summary>One-line, user-facing description for the Settings / audit panel.</summary>
    public string Describe() => State switch
    {
        AstroAiState.Used => $"used {ModelKey} ({Short(ModelSha256)}) at lambda {Lambda:0.00}",
        AstroAiState.Disabled => "disabled by the user",
        AstroAiState.Failed => string.IsNullOrWhiteSpace(Reason) ? "failed" : $"failed: {Reason}",
        _ => "not installed",
    };

    /// <summary>
    /// Trims the model hash to its first 12 characters so Describe stays one line; a 64-character
    /// hex digest shows only its first 12. Math.Min keeps shorter strings whole instead of
    /// throwing, and a null or blank hash reads "unknown".
    /// </summary>
    private static string Short(string sha)
        => string.IsNullOrWhiteSpace(sha) ? "unknown" : sha[..Math.Min(12, sha.Length)];
}
