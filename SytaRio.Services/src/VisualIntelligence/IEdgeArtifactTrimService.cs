namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Inspects and, on explicit request, rewrites a normal raster image by removing scanner-lid
/// specular borders before framing. The caller must provide a persisted settings value and
/// must never treat these results as authorization to write implicitly.
/// </summary>
public interface IEdgeArtifactTrimService
{
   /// <summary>
   /// Only inspects and returns an analysis; no file is written here.
   /// </summary>
   Task<SytaRio.Core.Models.EdgeArtifactAnalysis> DetectAsync(
      string filePath,
      EdgeArtifactTrimSettings settings,
      CancellationToken ct = default);

   /// <summary>
   /// The only member that writes; outputPath may be left null, and the token defaults to one that
   /// never cancels.
   /// </summary>
   Task<EdgeArtifactTrimOutcome> TrimAsync(
      string filePath,
      EdgeArtifactTrimSettings settings,
      string? outputPath = null,
      CancellationToken ct = default);
}
