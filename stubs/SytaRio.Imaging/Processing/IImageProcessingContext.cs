using System.Numerics;
using SytaRio.Services.Imaging.Processing.Processors;

namespace SytaRio.Services.Imaging.Processing;

/// <summary>
/// Both ApplyProcessor overloads return a context, so calls chain; the rectangle overload passes
/// that area on as the processor's source rectangle.
/// </summary>
public interface IImageProcessingContext
{
   public RasterConfiguration RasterConfiguration { get; }

   /// <summary>
   /// Gets a property bag to store custom properties not defined elsewhere.
   /// </summary>
   IDictionary<object, object> Properties { get; }

   Size GetCurrentSize();

   IImageProcessingContext ApplyProcessor(IImageProcessor processor, Rectangle rectangle);

   IImageProcessingContext ApplyProcessor(IImageProcessor processor);
}
