/*
 * Produces a row-major float mask of mapWidth×mapHeight cells, each between 0 and 1, that scores
 * how strongly each cell belongs to the picture's subject. BuildMaskAsync asks the model loader
 * whether the u2netp model exists. If it does, it runs the network on a 320×320 copy and samples
 * the output onto the map grid. If not, it scores each cell of a map-sized copy by its colour
 * distance from the image mean. Both paths run on the thread pool and stretch their raw scores so
 * the largest becomes 1.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Builds a 0..1 subject mask on the map grid. With the u2netp saliency model installed the mask
/// is the network's output; without it, a colour-contrast measure (each cell's distance from the
/// image's mean colour) stands in.
/// </summary>
public sealed class SubjectSaliencyProvider : ISubjectSaliencyProvider
{
    /// <summary>
    /// Side length of the square network input; the output is read back through proportional
    /// coordinates, so the mask still spans the whole source.
    /// </summary>
    private const int ModelInputSize = 320;
    private readonly IModelLoaderService _modelLoaderService;

    public SubjectSaliencyProvider(IModelLoaderService modelLoaderService)
    {
        _modelLoaderService = modelLoaderService;
    }

    public async Task<float[]> BuildMaskAsync(
        RasterImage<Rgb24> source,
        int mapWidth,
        int mapHeight,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Positive sizes guarantee at least one mask cell and keep the later divisions by
        // mapWidth, mapHeight and the pixel count away from zero.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(mapWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(mapHeight);

        if (_modelLoaderService.ModelExists(ModelRegistry.U2NetPKey))
        {
            LoadedOnnxModel model = await _modelLoaderService.GetOrLoadAsync(ModelRegistry.U2NetPKey, ct).ConfigureAwait(false);
            // Pixel loops and inference run off the caller's thread; the token is also checked
            // inside before the expensive Run.
            return await Task.Run(() => RunModel(model.Session, source, mapWidth, mapHeight, ct), ct).ConfigureAwait(false);
        }

        return await Task.Run(() => ContrastMask(source, mapWidth, mapHeight, ct), ct).ConfigureAwait(false);
    }

    private static float[] RunModel(InferenceSession session, RasterImage<Rgb24> source, int mapWidth, int mapHeight, CancellationToken ct)
    {
        using RasterImage<Rgb24> resized = source.Clone(ctx => ctx.Resize(ModelInputSize, ModelInputSize));
        var pixels = new Rgb24[ModelInputSize * ModelInputSize];
        resized.CopyPixelsTo(pixels);

        // ImageNet per-channel normalization: each 0..255 channel is scaled to 0..1, shifted and
        // divided, so R=255 gives (1−0.485)/0.229 ≈ 2.25.
        float[] mean = [0.485f, 0.456f, 0.406f];
        float[] std = [0.229f, 0.224f, 0.225f];
        // NCHW layout: batch of one, three colour planes, then rows and columns.
        var tensor = new DenseTensor<float>([1, 3, ModelInputSize, ModelInputSize]);
        for (int y = 0; y < ModelInputSize; y++)
        {
            for (int x = 0; x < ModelInputSize; x++)
            {
                Rgb24 p = pixels[(y * ModelInputSize) + x];
                tensor[0, 0, y, x] = ((p.R / 255f) - mean[0]) / std[0];
                tensor[0, 1, y, x] = ((p.G / 255f) - mean[1]) / std[1];
                tensor[0, 2, y, x] = ((p.B / 255f) - mean[2]) / std[2];
            }
        }

        ct.ThrowIfCancellationRequested();
        // The first declared input name is used, so the code needs no fixed input name from the
        // model file.
        string inputName = session.InputMetadata.Keys.First();
        using var outputs = session.Run([NamedOnnxValue.CreateFromTensor(inputName, tensor)]);
        Tensor<float> output = outputs.First().AsTensor<float>();
        // Height and width are read from the last two dimensions, so any leading batch or channel
        // dimensions do not affect sampling.
        int outHeight = output.Dimensions[^2];
        int outWidth = output.Dimensions[^1];
        float[] raw = output.ToArray();
        // Only the first width×height values of the flattened output, its first plane, are scanned
        // and sampled.
        int plane = outWidth * outHeight;

        float min = float.MaxValue, max = float.MinValue;
        for (int i = 0; i < plane; i++)
        {
            min = Math.Min(min, raw[i]);
            max = Math.Max(max, raw[i]);
        }

        float range = max - min;
        var mask = new float[mapWidth * mapHeight];
        for (int my = 0; my < mapHeight; my++)
        {
            // Each map cell samples the output at its centre. With outHeight 320 and mapHeight 40,
            // row 0 reads 4 and row 39 reads 316. The Min guards against rounding up to outHeight.
            int sy = Math.Min(outHeight - 1, (int)((my + 0.5f) * outHeight / mapHeight));
            for (int mx = 0; mx < mapWidth; mx++)
            {
                int sx = Math.Min(outWidth - 1, (int)((mx + 0.5f) * outWidth / mapWidth));
                float value = raw[(sy * outWidth) + sx];
                // A flat output (range near zero) yields an all-zero mask instead of a division by
                // zero.
                mask[(my * mapWidth) + mx] = range > 1e-6f ? (value - min) / range : 0f;
            }
        }

        return mask;
    }

    /// <summary>
    /// Colour-contrast fallback: each cell's score is the Euclidean RGB distance from the mean
    /// colour. Mean (100,100,100) and pixel (130,140,100) give sqrt(900+1600)=50 before scaling.
    /// </summary>
    private static float[] ContrastMask(RasterImage<Rgb24> source, int mapWidth, int mapHeight, CancellationToken ct)
    {
        using RasterImage<Rgb24> small = source.Clone(ctx => ctx.Resize(mapWidth, mapHeight));
        var pixels = new Rgb24[mapWidth * mapHeight];
        small.CopyPixelsTo(pixels);
        ct.ThrowIfCancellationRequested();

        double meanR = 0, meanG = 0, meanB = 0;
        foreach (Rgb24 p in pixels)
        {
            meanR += p.R;
            meanG += p.G;
            meanB += p.B;
        }

        meanR /= pixels.Length;
        meanG /= pixels.Length;
        meanB /= pixels.Length;

        var mask = new float[pixels.Length];
        float max = 0f;
        for (int i = 0; i < pixels.Length; i++)
        {
            double dr = pixels[i].R - meanR, dg = pixels[i].G - meanG, db = pixels[i].B - meanB;
            mask[i] = (float)Math.Sqrt((dr * dr) + (dg * dg) + (db * db));
            max = Math.Max(max, mask[i]);
        }

        // A uniform image gives every distance 0, so max stays 0 and the mask is returned as all
        // zeros rather than divided by zero.
        if (max > 0f)
        {
            for (int i = 0; i < mask.Length; i++)
            {
                mask[i] /= max;
            }
        }

        return mask;
    }
}
