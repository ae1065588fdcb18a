/*
 * Maps a fixed set of case-insensitive model keys to ONNX file names and resolves them to paths
 * under one models root directory. The constructor resolves and creates that root, builds the
 * lookup dictionary from the static model table and logs the registered file names. GetModelPath
 * and ModelExists both look keys up through TryGetModel. For an unknown key, GetModelPath throws
 * and ModelExists returns false, and only ModelExists checks the file system.
 */
using SytaRio.AI.Abstractions;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;

namespace SytaRio.Services.VisualIntelligence;

public sealed class ModelRegistry : IModelRegistry
{
    public const string YoloV10nKey = "yolov10n";
    public const string U2NetPKey = "u2netp";
    public const string FaceParsingBiSeNetKey = "face_parsing_bisenet";
    public const string FaceDetectionYuNetKey = "face_detection_yunet_2023mar";
    public const string ClipVisionKey = "clip-ViT-B-32-vision";
    public const string ClipTextKey = "clip-ViT-B-32-text";
    public const string RealEsrganX4PlusKey = "real_esrgan_x4plus";
    public const string SpanX4SytaRioKey = "span_4x_sytario";

    public const string Gfpgan1024Key = "gfpgan-1024";
    public const string CodeformerKey = "codeformer";
    public const string AstroFrameQualityV1Key = "astro_frame_quality_v1";

    private readonly ILogger<ModelRegistry> _logger;
    private readonly IReadOnlyDictionary<string, VisualModelDescriptor> _models;

    public ModelRegistry(ILogger<ModelRegistry> logger)
    {
        _logger = logger;
        ModelsRootPath = AiContentDirectory.Resolve("AiModels");
        // CreateDirectory does nothing if the directory already exists.
        Directory.CreateDirectory(ModelsRootPath);

        // Keys compare ignoring case, so "YOLOV10N" finds the yolov10n entry; two table keys
        // differing only by case would make ToDictionary throw here.
        _models = KnownModels.ToDictionary(
            model => model.Key,
            StringComparer.OrdinalIgnoreCase);

        _logger.LogInformation(
            "Initialized visual model registry. ModelsRootPath={ModelsRootPath} RegisteredModels={RegisteredModels}",
            ModelsRootPath,
            string.Join(", ", KnownModels.Select(model => model.FileName)));
    }

    public string ModelsRootPath { get; }

    public IReadOnlyList<VisualModelDescriptor> GetModels()
    {
        return KnownModels;
    }

    public bool TryGetModel(string modelKey, [NotNullWhen(true)] out VisualModelDescriptor? descriptor)
    {
        // A null, empty or whitespace key throws rather than returning false, which also holds for
        // GetModelPath and ModelExists.
        ArgumentException.ThrowIfNullOrWhiteSpace(modelKey);
        return _models.TryGetValue(modelKey, out descriptor);
    }

    public string GetModelPath(string modelKey)
    {
        if (!TryGetModel(modelKey, out var descriptor))
        {
            throw new KeyNotFoundException($"Unknown visual model key '{modelKey}'.");
        }

        // The path is returned whether or not the file is present.
        return Path.Combine(ModelsRootPath, descriptor.FileName);
    }

    public bool ModelExists(string modelKey)
    {
        if (!TryGetModel(modelKey, out var descriptor))
        {
            return false;
        }

        var path = Path.Combine(ModelsRootPath, descriptor.FileName);
        return File.Exists(path);
    }

    /// <summary>
    /// File names usually equal the key plus ".onnx", but SpanX4SytaRioKey maps to
    /// span_4x_sytario_fp32.onnx. GetModels returns this array in this order.
    /// </summary>
    private static readonly VisualModelDescriptor[] KnownModels =
    [
        new(YoloV10nKey, "yolov10n.onnx"),
        new(U2NetPKey, "u2netp.onnx"),
        new(FaceParsingBiSeNetKey, "face_parsing_bisenet.onnx"),
        new(FaceDetectionYuNetKey, "face_detection_yunet_2023mar.onnx"),
        new(ClipVisionKey, "clip-ViT-B-32-vision.onnx"),
        new(ClipTextKey, "clip-ViT-B-32-text.onnx"),
        new(RealEsrganX4PlusKey, "real_esrgan_x4plus.onnx"),
        new(SpanX4SytaRioKey, "span_4x_sytario_fp32.onnx"),
        new(Gfpgan1024Key, "gfpgan-1024.onnx"),
        new(CodeformerKey, "codeformer.onnx"),
        new(AstroFrameQualityV1Key, "astro_frame_quality_v1.recal.onnx")
    ];
}
