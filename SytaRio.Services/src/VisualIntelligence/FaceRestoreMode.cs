namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// How the app treats the restoration choice. <see cref="Off"/> never restores; <see cref="Auto"/>
/// restores only where it is judged to help; <see cref="Always"/> restores whenever it can.
/// </summary>
public enum FaceRestoreMode
{
   /// <summary>
   /// Off is the zero value, so an unset mode never restores.
   /// </summary>
   Off,
   Auto,
   Always,
}
