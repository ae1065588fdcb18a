namespace SytaRio.Services.Imaging.Processing.Processors.Convolution;

/// <summary>
/// Byte-sized, with Repeat as default. For a row of 5, index -1 becomes 0 (Repeat), 4 (Wrap), 0
/// (Mirror), 1 (Bounce).
/// </summary>
public enum BorderWrappingMode : byte
{
   /// <summary>
   /// The coordinate will be clamped into the valid image range.
   /// Best option for Gaussian and Box filters.
   /// </summary>
   Repeat = 0,

   /// <summary>
   /// The coordinate will be wrapped if it exceeds the image bounds,
   /// the coordinates are translated by adding the total count.
   /// </summary>
   Wrap,

   /// <summary>
   /// The coordinate will be mirrored as if the image has been projected onto an infinite plane being
   /// reflected at every boundary.
   /// </summary>
   Mirror,

   /// <summary>
   /// This is an extended version of <see cref="Mirror"/>, where the edge pixels are not included in the reflection.
   /// </summary>
   Bounce
}
