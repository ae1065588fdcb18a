// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Processing.Processors.Transforms;

/// <summary>An interpolation kernel used when resizing.</summary>
public interface IResampler
{
    float Radius { get; }

    float GetValue(float x);
}
