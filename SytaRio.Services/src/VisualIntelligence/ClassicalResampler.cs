namespace SytaRio.Services.VisualIntelligence;

/// <summary>The classical interpolation filter a crop can fall back to when no upscaler is selected.</summary>
public enum ClassicalResampler
{
   /// <summary>Lanczos-3: a windowed sinc. Sharp and alias-resistant.</summary>
   Lanczos3,

   /// <summary>Catmull–Rom bicubic (a = -0.5).</summary>
   Bicubic,

   /// <summary>Mitchell–Netravali (B = 1/3, C = 1/3): balanced blurring against ringing.</summary>
   MitchellNetravali,
}
