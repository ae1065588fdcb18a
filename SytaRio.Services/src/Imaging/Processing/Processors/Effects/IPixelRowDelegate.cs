/*
 * Row callback receiving Vector4 pixels plus a Point offset.
 */
using System.Numerics;

namespace SytaRio.Services.Imaging.Processing.Processors.Effects;

public interface IPixelRowDelegate
{
   void Invoke(Span<Vector4> span, Point offset);
}
