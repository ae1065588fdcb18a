using System.Numerics;

namespace SytaRio.Services.Imaging.PixelFormats;

/// <summary>
/// GetPixelTypeInfo is static abstract, so it is reached through the type parameter, as
/// TPixel.GetPixelTypeInfo(), never through an instance.
/// </summary>
public interface IPixel
{
   static abstract PixelTypeInfo GetPixelTypeInfo();

   Rgba32 ToRgba32();

   Vector4 ToScaledVector4();

   Vector4 ToUnassociatedScaledVector4();

   /// <summary>
   /// Associated means premultiplied alpha and Unassociated means straight alpha, matching
   /// PixelAlphaRepresentation.
   /// </summary>
   Vector4 ToAssociatedScaledVector4();

   Vector4 ToVector4();

   Vector4 ToUnassociatedVector4();

   Vector4 ToAssociatedVector4();
}
