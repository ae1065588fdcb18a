namespace SytaRio.Services.VisualIntelligence;

/// <summary>Persists the review workflow's starting defaults; it never enables writes or automation.</summary>
public interface IEdgeArtifactTrimSettingsStore
{
   /// <summary>
   /// Both calls take an optional token; the default never cancels.
   /// </summary>
   Task<EdgeArtifactTrimSettings> LoadAsync(CancellationToken ct = default);

   Task SaveAsync(EdgeArtifactTrimSettings settings, CancellationToken ct = default);
}
