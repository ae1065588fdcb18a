namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// The weighting window used to blend overlapping tiles at their seams.
/// </summary>
public enum BlendWindowKind
{
   /// <summary>0.5 - 0.5*cos(2πt), zero at both edges: a weight that both starts and ends flat.</summary>
   Hann,

   /// <summary>The conventional tile-blend falloff: (1 - cos(πt))/2.</summary>
   RaisedCosine,

   /// <summary>The classical 3t² - 2t³ ramp.</summary>
   Smoothstep,
}
