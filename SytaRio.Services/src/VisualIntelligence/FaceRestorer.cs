/*
 * Runs an ONNX face-restoration model on a face crop and returns the restored image, or null when
 * the model is absent or inference fails. RestoreAsync maps the model choice to a registry key and
 * gets the session from the loader service. On a thread-pool task it builds a normalized NCHW
 * tensor, supplies every input the session declares, and turns the first suitable output back into
 * pixels. BuildInput and ToByte map between bytes 0..255 and floats -1..1 in opposite directions.
 */
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SytaRio.Services.VisualIntelligence;

public sealed class FaceRestorer : IFaceRestorer
{
    // Both models use a 512×512 input.
    private const int InputSize = 512;

    private readonly IModelRegistry          _modelRegistry;
    private readonly IModelLoaderService     _modelLoaderService;
    private readonly ILogger<FaceRestorer>   _logger;

    public FaceRestorer(
        IModelRegistry modelRegistry,
        IModelLoaderService modelLoaderService,
        ILogger<FaceRestorer> logger)
    {
        _modelRegistry      = modelRegistry;
        _modelLoaderService = modelLoaderService;
        _logger             = logger;
    }

    /// <summary>
    /// CodeFormer has its own key, and every other enum value maps to the gfpgan-1024 key.
    /// </summary>
    private static string KeyOf(FaceRestoreModel model) =>
        model == FaceRestoreModel.CodeFormer ? "codeformer"
                                             : "gfpgan-1024";

    public bool IsAvailable(FaceRestoreModel model) =>
        _modelRegistry.ModelExists(KeyOf(model));

    public async Task<RasterImage<Rgb24>?> RestoreAsync(
        RasterImage<Rgb24> faceCrop,
        FaceRestoreModel model,
        double fidelity,
        CancellationToken ct = default)
    {
        string key = KeyOf(model);
        if (!_modelRegistry.ModelExists(key))
            return null;

        LoadedOnnxModel loaded;
        try
        {
            loaded = await _modelLoaderService.GetOrLoadAsync(key, ct).ConfigureAwait(false);

            // Tensor building and inference run synchronously inside this task; the token stops
            // the task only if it is cancelled before the task starts.
            return await Task.Run(() =>
            {
                var session = loaded.Session;
                var inputTensor   = BuildInput(faceCrop);
                DenseTensor<double>? scalarTensor = null;

                var inputs = new List<NamedOnnxValue>();
                foreach (var (name, meta) in session.InputMetadata)
                {
                    // Inputs of rank three or more get the image tensor, and lower-rank inputs get
                    // the clamped fidelity (for example, 1.4 becomes 1.0).
                    if (meta.Dimensions.Length >= 3)
                        inputs.Add(NamedOnnxValue.CreateFromTensor(name, inputTensor));
                    else
                    {
                        // Empty dimensions make a rank-0 tensor holding one value, created once
                        // and shared by every scalar input.
                        scalarTensor ??= new DenseTensor<double>(ReadOnlySpan<int>.Empty);
                        scalarTensor.Fill(Math.Clamp(fidelity, 0.0, 1.0));
                        inputs.Add(NamedOnnxValue.CreateFromTensor(name, scalarTensor));
                    }
                }

                using var results = session.Run(inputs);
                return ReadOutput(results);
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Cancellation is rethrown above, so only load or run failures reach here and become
            // null, which tells the caller to skip this face.
            _logger.LogWarning(ex, "Face restoration failed for model {Model}; skipping this face.", key);
            return null;
        }
    }

    private static DenseTensor<float> BuildInput(RasterImage<Rgb24> faceCrop)
    {
        using var resized = faceCrop.Clone(ctx => ctx.Resize(new ResizeOptions
        {
            Size    = new Size(InputSize, InputSize),
            Mode    = ResizeMode.Stretch,
            Sampler = KnownResamplers.Lanczos3
        }));

        // Shape is batch 1, channels R, G, B, then 512 rows of 512 columns.
        var tensor = new DenseTensor<float>(new[] { 1, 3, InputSize, InputSize });
        resized.ProcessRows(acc =>
        {
            for (int y = 0; y < InputSize; y++)
            {
                var row = acc.GetRowSpan(y);
                for (int x = 0; x < InputSize; x++)
                {
                    Rgb24 px = row[x];
                    // For example, 0 maps to -1, 255 to 1, and 128 to about 0.004.
                    tensor[0, 0, y, x] = px.R / 127.5f - 1f;
                    tensor[0, 1, y, x] = px.G / 127.5f - 1f;
                    tensor[0, 2, y, x] = px.B / 127.5f - 1f;
                }
            }
        });
        return tensor;
    }

    private static RasterImage<Rgb24>? ReadOutput(IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs)
    {
        foreach (var output in outputs)
        {
            Tensor<float> tensor;
            // Outputs that are not float tensors are skipped.
            try { tensor = output.AsTensor<float>(); }
            catch { continue; }

            int[] dims = tensor.Dimensions.ToArray();
            // Only 4-D, 3-channel outputs are accepted. Height and width come from the output, not
            // InputSize, and only batch index 0 is read.
            if (dims.Length != 4 || dims[1] != 3)
                continue;

            int h = dims[2];
            int w = dims[3];
            var image = new RasterImage<Rgb24>(w, h);
            image.ProcessRows(acc =>
            {
                for (int y = 0; y < h; y++)
                {
                    var row = acc.GetRowSpan(y);
                    for (int x = 0; x < w; x++)
                    {
                        row[x] = new Rgb24(
                            ToByte(tensor[0, 0, y, x]),
                            ToByte(tensor[0, 1, y, x]),
                            ToByte(tensor[0, 2, y, x]));
                    }
                }
            });
            return image;
        }
        // Null means no output had the expected shape.
        return null;
    }

    /// <summary>
    /// For example, -1 maps to 0, 0 to 128 (127.5 plus 0.5 rounding), and 1 to 255. Values outside
    /// -1..1 are clamped.
    /// </summary>
    private static byte ToByte(float v) => (byte)Math.Clamp((int)((v + 1f) * 127.5f + 0.5f), 0, 255);
}
