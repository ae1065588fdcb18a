/*
 * A pixel whose channels live in a single packed value.
 */
using System.Numerics;

namespace SytaRio.Services.Imaging.PixelFormats;

public interface IPackedVector<TPacked> : IPixel where TPacked : struct, IEquatable<TPacked>
{
   TPacked PackedValue
   {
      get;
      set;
   }
}
