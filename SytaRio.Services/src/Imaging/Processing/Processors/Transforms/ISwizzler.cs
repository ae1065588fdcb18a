/*
 * Maps each point to its position in a destination of DestinationSize.
 */
namespace SytaRio.Services.Imaging.Processing.Processors.Transforms;

public interface ISwizzler
{
   Size DestinationSize { get; }

   Point Transform(Point point);
}
