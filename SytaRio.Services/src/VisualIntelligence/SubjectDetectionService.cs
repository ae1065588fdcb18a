/*
 * Runs a YOLOv10n ONNX model over the analysis image and returns normalized subject boxes plus a
 * chosen primary subject. The image is scaled to fit the model's square input, centred on grey
 * padding, and written as RGB floats in 0..1. Each output row above the confidence floor is mapped
 * back through the same pad and scale to 0..1 coordinates of the analysis image. The primary is
 * the subject with the highest PrimaryScore, re-created with IsPrimary set; the list is then
 * returned sorted by confidence.
 */
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Detects COCO objects with YOLOv10n on a letterboxed copy of the analysis image and picks the
/// primary subject by confidence, size and closeness to the centre. Without the model installed
/// the result holds no subjects.
/// </summary>
public sealed class SubjectDetectionService : ISubjectDetectionService
{
    /// <summary>
    /// Used when the model's input size is dynamic, that is its last dimension is not positive.
    /// </summary>
    private const int DefaultInputSize = 640;
    /// <summary>
    /// Rows scoring below this are dropped before any box mapping.
    /// </summary>
    private const float MinimumConfidence = 0.25f;

    /// <summary>
    /// The index is the model's class id, 0 to 79. Ids 14 to 23 run from bird to giraffe, which is
    /// why that range marks animals below.
    /// </summary>
    private static readonly string[] CocoLabels =
    [
        "person", "bicycle", "car", "motorcycle", "airplane", "bus", "train", "truck", "boat", "traffic light",
        "fire hydrant", "stop sign", "parking meter", "bench", "bird", "cat", "dog", "horse", "sheep", "cow",
        "elephant", "bear", "zebra", "giraffe", "backpack", "umbrella", "handbag", "tie", "suitcase", "frisbee",
        "skis", "snowboard", "sports ball", "kite", "baseball bat", "baseball glove", "skateboard", "surfboard", "tennis racket", "bottle",
        "wine glass", "cup", "fork", "knife", "spoon", "bowl", "banana", "apple", "sandwich", "orange",
        "broccoli", "carrot", "hot dog", "pizza", "donut", "cake", "chair", "couch", "potted plant", "bed",
        "dining table", "toilet", "tv", "laptop", "mouse", "remote", "keyboard", "cell phone", "microwave", "oven",
        "toaster", "sink", "refrigerator", "book", "clock", "vase", "scissors", "teddy bear", "hair drier", "toothbrush"
    ];

    private readonly IModelLoaderService _modelLoaderService;
    private readonly ILogger<SubjectDetectionService> _logger;

    public SubjectDetectionService(IModelLoaderService modelLoaderService, ILogger<SubjectDetectionService> logger)
    {
        _modelLoaderService = modelLoaderService;
        _logger = logger;
    }

    public async Task<SubjectDetectionResult> DetectAsync(PreparedVisualAnalysisImage image, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Checking the registry first means a missing model yields an empty result with provider
        // "none" instead of a load error.
        if (!_modelLoaderService.ModelExists(ModelRegistry.YoloV10nKey))
        {
            _logger.LogInformation("Subject detection skipped: model {ModelKey} is not installed.", ModelRegistry.YoloV10nKey);
            return new SubjectDetectionResult { Subjects = Array.Empty<VisualDetectedSubject>(), ExecutionProvider = "none" };
        }

        LoadedOnnxModel model = await _modelLoaderService.GetOrLoadAsync(ModelRegistry.YoloV10nKey, ct).ConfigureAwait(false);
        // Pre- and post-processing and inference run on the thread pool; cancellation is checked
        // once before work starts.
        return await Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            string inputName = model.Session.InputMetadata.Keys.First();
            int[] dims = model.Session.InputMetadata[inputName].Dimensions;
            // Takes the last dimension of the NCHW input shape as the square side.
            int inputSize = dims.Length >= 4 && dims[^1] > 0 ? dims[^1] : DefaultInputSize;

            int width = image.AnalysisWidth;
            int height = image.AnalysisHeight;
            // Worked case: 1000 x 750 into 640 gives scale min(0.64, 0.853) = 0.64. That is 640 x
            // 480 scaled, padX 0 and padY 80. An odd leftover pixel falls to the right or bottom.
            float scale = Math.Min((float)inputSize / width, (float)inputSize / height);
            int scaledWidth = Math.Max(1, (int)Math.Round(width * scale));
            int scaledHeight = Math.Max(1, (int)Math.Round(height * scale));
            int padX = (inputSize - scaledWidth) / 2;
            int padY = (inputSize - scaledHeight) / 2;

            var tensor = BuildInput(image.BgrImage, inputSize, scaledWidth, scaledHeight, padX, padY);
            using var outputs = model.Session.Run([NamedOnnxValue.CreateFromTensor(inputName, tensor)]);
            Tensor<float> output = outputs.First().AsTensor<float>();

            var subjects = new List<VisualDetectedSubject>();
            // YOLOv10 end-to-end output: [1, N, 6] = x1, y1, x2, y2, score, class in input pixels.
            if (output.Dimensions.Length == 3 && output.Dimensions[2] >= 6)
            {
                for (int i = 0; i < output.Dimensions[1]; i++)
                {
                    float score = output[0, i, 4];
                    if (score < MinimumConfidence)
                    {
                        continue;
                    }

                    int classId = (int)output[0, i, 5];
                    // Inverts the letterbox: subtract the pad, divide by scale, then by the
                    // analysis size. With the case above, y = 80 maps to 0 and y = 560 to 1.
                    float x1 = Math.Clamp((output[0, i, 0] - padX) / scale / width, 0f, 1f);
                    float y1 = Math.Clamp((output[0, i, 1] - padY) / scale / height, 0f, 1f);
                    float x2 = Math.Clamp((output[0, i, 2] - padX) / scale / width, 0f, 1f);
                    float y2 = Math.Clamp((output[0, i, 3] - padY) / scale / height, 0f, 1f);
                    // Boxes that collapse after clamping, such as ones lying wholly in the
                    // padding, are dropped.
                    if (x2 <= x1 || y2 <= y1)
                    {
                        continue;
                    }

                    subjects.Add(new VisualDetectedSubject
                    {
                        Label = classId >= 0 && classId < CocoLabels.Length ? CocoLabels[classId] : $"class {classId}",
                        Confidence = score,
                        BoundingBox = new NormalizedRect { X = x1, Y = y1, Width = x2 - x1, Height = y2 - y1 },
                        IsHuman = classId == 0,
                        IsAnimal = classId is >= 14 and <= 23,
                    });
                }
            }

            // OrderByDescending is stable, so among equal scores the earliest output row becomes
            // primary.
            VisualDetectedSubject? primary = subjects
                .OrderByDescending(PrimaryScore)
                .FirstOrDefault();
            if (primary is not null)
            {
                var marked = new VisualDetectedSubject
                {
                    Label = primary.Label,
                    Confidence = primary.Confidence,
                    BoundingBox = primary.BoundingBox,
                    IsHuman = primary.IsHuman,
                    IsAnimal = primary.IsAnimal,
                    IsPrimary = true,
                };
                // The marked copy replaces the original at the same position, so the list and
                // PrimarySubject hold the same instance.
                subjects[subjects.IndexOf(primary)] = marked;
                primary = marked;
            }

            _logger.LogInformation(
                "Subject detection completed. FilePath={FilePath} Subjects={Count} Primary={Primary} Provider={Provider}",
                image.FilePath,
                subjects.Count,
                primary?.Label ?? "<none>",
                model.ExecutionProvider);

            // Sorting by confidence alone means the primary need not be first.
            return new SubjectDetectionResult
            {
                Subjects = subjects.OrderByDescending(static s => s.Confidence).ToList(),
                PrimarySubject = primary,
                ExecutionProvider = model.ExecutionProvider,
                UsedGpu = model.UsedGpu,
            };
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Confidence weighted by the square root of the box area and by closeness to the centre.</summary>
    private static float PrimaryScore(VisualDetectedSubject subject)
    {
        NormalizedRect box = subject.BoundingBox;
        float area = box.Width * box.Height;
        float dx = box.CenterX - 0.5f;
        float dy = box.CenterY - 0.5f;
        // The centre distance is divided by about 0.7071, the distance from the centre to a
        // corner, so centrality is 1 at the centre and 0 at a corner. That weight ranges from 0.5
        // to 1.
        float centrality = 1f - Math.Min(1f, MathF.Sqrt((dx * dx) + (dy * dy)) / 0.7071f);
        // A 0.4 x 0.4 centred box at 0.8 confidence scores 0.8 x 0.4 x 1 = 0.32. A 0.2 x 0.2 box
        // centred at (0.1, 0.1) at 0.9 confidence gets centrality 0.2 and scores 0.9 x 0.2 x 0.6 =
        // 0.108.
        return subject.Confidence * MathF.Sqrt(area) * (0.5f + (0.5f * centrality));
    }

    private static DenseTensor<float> BuildInput(Mat bgr, int inputSize, int scaledWidth, int scaledHeight, int padX, int padY)
    {
        using var resized = new Mat();
        // Area interpolation suits the downscaling that most analysis images need here.
        Cv2.Resize(bgr, resized, new Size(scaledWidth, scaledHeight), 0, 0, InterpolationFlags.Area);
        var tensor = new DenseTensor<float>([1, 3, inputSize, inputSize]);
        // Letterbox padding uses YOLO's grey (114).
        tensor.Fill(114f / 255f);
        for (int y = 0; y < scaledHeight; y++)
        {
            for (int x = 0; x < scaledWidth; x++)
            {
                Vec3b pixel = resized.At<Vec3b>(y, x);
                // OpenCV pixels are stored B, G, R, so Item2 is red: the tensor's channels come
                // out as R, G, B.
                tensor[0, 0, y + padY, x + padX] = pixel.Item2 / 255f;
                tensor[0, 1, y + padY, x + padX] = pixel.Item1 / 255f;
                tensor[0, 2, y + padY, x + padX] = pixel.Item0 / 255f;
            }
        }

        return tensor;
    }
}
