/*
 * An image processor whose transform runs with a caller-chosen struct resampler, passed by
 * readonly reference so generic code is specialized per resampler.
 */
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.Imaging.Processing.Processors.Transforms;

public interface IResamplingTransformImageProcessor<TPixel> : IImageProcessor<TPixel>, IDisposable
   where TPixel : unmanaged, IPixel<TPixel>
{
   void ApplyTransform<TResampler>(in TResampler sampler) where TResampler : struct, IResampler;
}
