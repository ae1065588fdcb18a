/*
 * Static-abstract contract for a blend operator type, called either on one Vector4 pixel or on
 * 256- and 512-bit float vectors with a matching per-lane amount.
 */
using System.Numerics;
using System.Runtime.Intrinsics;

namespace SytaRio.Services.Imaging.PixelFormats.PixelBlenders;

internal interface IPixelBlenderOperator
{
   static abstract bool IsAssociatedAlpha { get; }

   static abstract Vector4 Invoke(Vector4 background, Vector4 source, float amount);

   static abstract Vector256<float> Invoke(Vector256<float> background, Vector256<float> source, Vector256<float> amount);

   static abstract Vector512<float> Invoke(Vector512<float> background, Vector512<float> source, Vector512<float> amount);
}
