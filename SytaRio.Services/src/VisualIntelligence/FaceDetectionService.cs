/*
 * Finds faces in a prepared analysis image with the OpenCV YuNet detector and returns their boxes
 * and five landmarks as coordinates normalized to 0..1. DetectAsync runs on the thread pool,
 * checks that the model is registered, then tries up to three detection passes of decreasing
 * strictness, each building its own detector in DetectWithPass. Each pass drops rows below its own
 * confidence floor and boxes too small to trust, and DetectAsync keeps whichever pass kept the
 * most faces. A missing model or no surviving detections both give an empty face list, not an
 * error.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;
using OpenCvSharp;

namespace SytaRio.Services.VisualIntelligence;

internal sealed class FaceDetectionService : IFaceDetectionService
{
    /// <summary>
    /// Passes run in this order. The first number is the score threshold given to the detector, and
    /// the second is the confidence a row needs to be kept.
    /// </summary>
    private static readonly FaceDetectionPass[] DetectionPasses =
    [
        new("strict", 0.8f, 0.5f),
        new("balanced", 0.6f, 0.45f),
        new("fallback", 0.45f, 0.42f)
    ];

    private readonly IModelRegistry _modelRegistry;
    private readonly ILogger<FaceDetectionService> _logger;

    public FaceDetectionService(IModelRegistry modelRegistry, ILogger<FaceDetectionService> logger)
    {
        _modelRegistry = modelRegistry;
        _logger = logger;
    }

    public Task<FaceDetectionResult> DetectAsync(PreparedVisualAnalysisImage image, CancellationToken ct = default)
    {
        // Passing ct to Task.Run also cancels the work if cancellation is requested before the
        // task starts.
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            const string modelId = "face_detection_yunet_2023mar";
            if (!_modelRegistry.ModelExists(modelId))
            {
                _logger.LogWarning(
                    "Visual face detection skipped because the YuNet model is missing. FilePath={FilePath}",
                    image.FilePath);
                return new FaceDetectionResult { Faces = [] };
            }

            var modelPath = _modelRegistry.GetModelPath(modelId);
            var faces = new List<VisualDetectedFace>();
            var resultName = string.Empty;
            var rawRows = 0;
            for (var passIndex = 0; passIndex < DetectionPasses.Length; passIndex++)
            {
                ct.ThrowIfCancellationRequested();
                var pass = DetectionPasses[passIndex];
                var passFaces = DetectWithPass(image, modelPath, pass, out var passRawRows);
                // A later pass replaces the current result only when it finds strictly more faces,
                // so on a tie the stricter pass wins, and rawRows is taken from the winning pass
                // only.
                if (passFaces.Count > faces.Count)
                {
                    faces = passFaces;
                    resultName = pass.Name;
                    rawRows = passRawRows;
                }

                // The strict pass never ends the loop by itself, so balanced always runs, and
                // fallback runs only if neither earlier pass kept a face. For example, strict 2
                // and balanced 3 keeps balanced's 3 and stops, while strict 0, balanced 0 and
                // fallback 1 keeps fallback's face.
                if (faces.Count > 0 && passIndex >= 1)
                {
                    break;
                }
            }

            if (faces.Count == 0)
            {
                _logger.LogInformation(
                    "Visual face detection completed with no reliable faces. FilePath={FilePath} AnalysisSize={Width}x{Height} RawRows={RawRows}",
                    image.FilePath,
                    image.AnalysisWidth,
                    image.AnalysisHeight,
                    rawRows);
            }
            else
            {
                _logger.LogInformation(
                    "Visual face detection completed. FilePath={FilePath} Faces={FaceCount} Pass={PassName} RawRows={RawRows}",
                    image.FilePath,
                    faces.Count,
                    resultName,
                    rawRows);
            }

            return new FaceDetectionResult
            {
                Faces = faces
            };
        }, ct);
    }

    private static List<VisualDetectedFace> DetectWithPass(
        PreparedVisualAnalysisImage image,
        string modelPath,
        FaceDetectionPass pass,
        out int rawRows)
    {
        rawRows = 0;
        var inputSize = new OpenCvSharp.Size(image.AnalysisWidth, image.AnalysisHeight);
        // A detector is created per pass because the score threshold is supplied at creation. Its
        // input size is the analysis image size, so the returned coordinates are in that pixel
        // space.
        using var detector = FaceDetectorYN.Create(
            modelPath,
            string.Empty,
            inputSize,
            pass.ScoreThreshold);
        using var rawResult = new Mat();
        var detected = detector.Detect(image.BgrImage, rawResult);
        if (detected <= 0 || rawResult.Empty() || rawResult.Rows <= 0)
        {
            return [];
        }

        rawRows = rawResult.Rows;
        var detectedFaces = new List<VisualDetectedFace>(rawResult.Rows);
        for (var row = 0; row < rawResult.Rows; row++)
        {
            // Each YuNet row holds the box in columns 0..3, five landmark x,y pairs in 4..13 and
            // the score in 14.
            var confidence = rawResult.At<float>(row, 14);
            if (confidence < pass.MinAcceptedConfidence)
            {
                continue;
            }

            var x = rawResult.At<float>(row, 0);
            var y = rawResult.At<float>(row, 1);
            var width = rawResult.At<float>(row, 2);
            var height = rawResult.At<float>(row, 3);
            var leftEyeX = rawResult.At<float>(row, 4);
            var leftEyeY = rawResult.At<float>(row, 5);
            var rightEyeX = rawResult.At<float>(row, 6);
            var rightEyeY = rawResult.At<float>(row, 7);
            var noseTipX = rawResult.At<float>(row, 8);
            var noseTipY = rawResult.At<float>(row, 9);
            var mouthLeftX = rawResult.At<float>(row, 10);
            var mouthLeftY = rawResult.At<float>(row, 11);
            var mouthRightX = rawResult.At<float>(row, 12);
            var mouthRightY = rawResult.At<float>(row, 13);

            var boundingBox = NormalizeRect(x, y, width, height, image.AnalysisWidth, image.AnalysisHeight);
            // Empty boxes and faces below the size floor of IsReliableFaceSize are discarded
            // before landmarks are converted.
            if (boundingBox.IsEmpty || !IsReliableFaceSize(boundingBox))
            {
                continue;
            }

            detectedFaces.Add(new VisualDetectedFace
            {
                Confidence = confidence,
                BoundingBox = boundingBox,
                LeftEye = NormalizePoint(leftEyeX, leftEyeY, image.AnalysisWidth, image.AnalysisHeight),
                RightEye = NormalizePoint(rightEyeX, rightEyeY, image.AnalysisWidth, image.AnalysisHeight),
                NoseTip = NormalizePoint(noseTipX, noseTipY, image.AnalysisWidth, image.AnalysisHeight),
                MouthLeft = NormalizePoint(mouthLeftX, mouthLeftY, image.AnalysisWidth, image.AnalysisHeight),
                MouthRight = NormalizePoint(mouthRightX, mouthRightY, image.AnalysisWidth, image.AnalysisHeight)
            });
        }

        return detectedFaces;
    }

    /// <summary>
    /// Both sides must be at least 3.5% of the image and the area at least 0.35% of it. A 0.05 x
    /// 0.05 box (area 0.0025) is rejected, while a 0.06 x 0.06 box (area 0.0036) is kept.
    /// </summary>
    private static bool IsReliableFaceSize(NormalizedRect boundingBox)
    {
        return boundingBox.Width >= 0.035f
               && boundingBox.Height >= 0.035f
               && boundingBox.Width * boundingBox.Height >= 0.0035f;
    }
    private static NormalizedRect NormalizeRect(
        float x,
        float y,
        float width,
        float height,
        int imageWidth,
        int imageHeight)
    {
        // Max(1, …) avoids dividing by zero for a zero-sized image. Each value is clamped on its
        // own, so X + Width can exceed 1 for a box at the right edge.
        var left = Math.Clamp(x / Math.Max(1, imageWidth), 0f, 1f);
        var top = Math.Clamp(y / Math.Max(1, imageHeight), 0f, 1f);
        var normalizedWidth = Math.Clamp(width / Math.Max(1, imageWidth), 0f, 1f);
        var normalizedHeight = Math.Clamp(height / Math.Max(1, imageHeight), 0f, 1f);
        return new NormalizedRect
        {
            X = left,
            Y = top,
            Width = normalizedWidth,
            Height = normalizedHeight
        };
    }

    /// <summary>
    /// Landmarks use the same scaling and clamping as NormalizeRect.
    /// </summary>
    private static NormalizedPoint NormalizePoint(float x, float y, int imageWidth, int imageHeight)
    {
        return new NormalizedPoint
        {
            X = Math.Clamp(x / Math.Max(1, imageWidth), 0f, 1f),
            Y = Math.Clamp(y / Math.Max(1, imageHeight), 0f, 1f)
        };
    }

    private readonly record struct FaceDetectionPass(
        string Name,
        float ScoreThreshold,
        float MinAcceptedConfidence);
}
