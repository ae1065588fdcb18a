namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// The face restoration models the product exposes.
/// </summary>
public enum FaceRestoreModel
{
   /// <summary>
   /// GFPGAN. Ignores the fidelity setting.
   /// </summary>
   Gfpgan,

   /// <summary>
   /// CodeFormer. Honours the fidelity setting.
   /// </summary>
   CodeFormer,
}
