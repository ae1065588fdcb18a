/*
 * Describes the upscaling and restoration models the service knows about and works out which of
 * them can be used from a given models folder. UpscaleModelProfile holds one model's file names,
 * tensor conventions, tiling defaults and tuning scores, and UpscaleModelProfileCatalog keeps the
 * fixed BuiltIn list. GetAvailable keeps the profiles whose model file exists under the root, and
 * an optional metadata JSON next to that file can replace scale, tile size and value ranges.
 * GetAutomaticCandidates narrows that result to general upscalers, so its filters see the
 * overridden values rather than the catalog ones.
 */
namespace SytaRio.Services.VisualIntelligence;

using System.IO;
using System.Text.Json;

/// <summary>
/// Immutable description of one model. Only Id, DisplayName and ModelFile must be set, and every
/// other property falls back to the defaults below. Overrides are made with `with` copies, so
/// catalog instances stay unchanged.
/// </summary>
public sealed record UpscaleModelProfile
{
    public required string Id { get; init; }

    public required string DisplayName { get; init; }

    public required string ModelFile { get; init; }

    /// <summary>
    /// Extra file names that go with ModelFile, relative to the same models root.
    /// </summary>
    public IReadOnlyList<string> ExternalDataFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<ImageContentKind> SupportedContentKinds { get; init; } =
        Array.Empty<ImageContentKind>();

    /// <summary>
    /// Output-to-input size factor. GetAutomaticCandidates drops profiles below 2, so the 1 set on
    /// the denoiser keeps it out of automatic selection even apart from its flags.
    /// </summary>
    public int Scale { get; init; } = 4;

    public string InputLayout { get; init; } = "NCHW";

    /// <summary>
    /// Range strings are kept as text. Only a metadata file can replace InputRange and OutputRange,
    /// and nothing here parses or validates them.
    /// </summary>
    public string InputRange { get; init; } = "0..1";

    public string OutputRange { get; init; } = "0..1";

    /// <summary>
    /// Default tile edge in pixels, with RecommendedOverlap as the suggested margin between tiles.
    /// A metadata tile_size or input_size replaces TileSize but never the overlap.
    /// </summary>
    public int TileSize { get; init; } = 128;

    public int RecommendedOverlap { get; init; } = 32;

    public bool SupportsDynamicInput { get; init; }

    /// <summary>
    /// The four tendency scores are plain doubles with no range enforced. Every catalog entry that
    /// sets them keeps them between 0 and 1, and entries that omit them stay at 0.
    /// </summary>
    public double HallucinationTendency { get; init; }

    public double SharpeningTendency { get; init; }

    public double NoiseRemovalTendency { get; init; }

    public double BlurPreservationTendency { get; init; }

    public bool IsFaceRestoration { get; init; }

    public bool IsDenoiser { get; init; }

    /// <summary>
    /// Defaults to true. The face restoration and denoiser entries set it false, and
    /// GetAutomaticCandidates also excludes them through their own flags and, for the denoiser,
    /// through its scale.
    /// </summary>
    public bool EnabledForAutomaticSelection { get; init; } = true;

    /// <summary>
    /// Only stored here; nothing in this catalog sorts or filters by it.
    /// </summary>
    public int Priority { get; init; }

    public string Notes { get; init; } = string.Empty;
}

public static class UpscaleModelProfileCatalog
{
    /// <summary>
    /// One shared array serves as SupportedContentKinds for every photo profile, so all those
    /// entries expose the same instance.
    /// </summary>
    private static readonly ImageContentKind[] PhotoKinds =
    {
        ImageContentKind.Photo,
        ImageContentKind.LandscapePhoto,
        ImageContentKind.AnimalPhoto,
        ImageContentKind.PortraitPhoto,
        ImageContentKind.MacroPhoto,
        ImageContentKind.NightPhoto,
    };

    /// <summary>
    /// Fixed catalog in declaration order. Entries that set no Scale, TileSize or
    /// RecommendedOverlap get 4, 128 and 32 from the record, and a matching metadata file can still
    /// replace the scale and tile size.
    /// </summary>
    public static IReadOnlyList<UpscaleModelProfile> BuiltIn { get; } = new[]
    {
        new UpscaleModelProfile
        {
            Id = "real_esrgan_x4plus",
            DisplayName = "Real-ESRGAN x4plus",
            ModelFile = "real_esrgan_x4plus.onnx",
            ExternalDataFiles = new[] { "real_esrgan_x4plus.data" },
            SupportedContentKinds = PhotoKinds,
            Scale = 4,
            TileSize = 128,
            RecommendedOverlap = 32,
            HallucinationTendency = 0.35,
            SharpeningTendency = 0.4,
            NoiseRemovalTendency = 0.35,
            BlurPreservationTendency = 0.6,
            Priority = 10,
            Notes = "Balanced natural photo default.",
        },
        new UpscaleModelProfile
        {
            Id = "span_4x_sytario",
            DisplayName = "SPAN x4 (brightquill)",
            ModelFile = "span_4x_sytario_fp32.onnx",
            SupportedContentKinds = PhotoKinds,
            Scale = 4,
            SupportsDynamicInput = true,
            TileSize = 256,
            RecommendedOverlap = 32,
            HallucinationTendency = 0.2,
            SharpeningTendency = 0.4,
            NoiseRemovalTendency = 0.3,
            BlurPreservationTendency = 0.7,
            Priority = 9,
            Notes = "Lightweight ~2M-param SPAN (brightquill), photographic domain — not anime. " +
                    "Fast on CPU, clean edges, low artifact/hallucination tendency. Dynamic H/W: " +
                    "the tile size comes from this profile, not from the model metadata. " +
                    "Installed with the Upscale (beta) pack; it joins automatic selection whenever the file is present.",
        },
        new UpscaleModelProfile
        {
            Id = "Real-ESRGAN-General-x4v3",
            DisplayName = "Real-ESRGAN General x4 v3",
            ModelFile = "Real-ESRGAN-General-x4v3.onnx",
            SupportedContentKinds = PhotoKinds,
            SupportsDynamicInput = true,
            HallucinationTendency = 0.4,
            SharpeningTendency = 0.5,
            NoiseRemovalTendency = 0.45,
            BlurPreservationTendency = 0.5,
            Priority = 8,
            Notes = "General-purpose photo.",
        },
        new UpscaleModelProfile
        {
            Id = "4xNomos8kSCHAT-S",
            DisplayName = "4x Nomos8k SCHAT-S",
            ModelFile = "4xNomos8kSCHAT-S.onnx",
            SupportedContentKinds = PhotoKinds,
            HallucinationTendency = 0.3,
            SharpeningTendency = 0.45,
            NoiseRemovalTendency = 0.35,
            BlurPreservationTendency = 0.7,
            Priority = 9,
            Notes = "Natural photo, strong blur preservation.",
        },
        new UpscaleModelProfile
        {
            Id = "swinir_realsr_x4",
            DisplayName = "SwinIR RealSR x4",
            ModelFile = "swinir_realsr_x4.onnx",
            SupportedContentKinds = PhotoKinds,
            SupportsDynamicInput = true,
            HallucinationTendency = 0.3,
            SharpeningTendency = 0.4,
            NoiseRemovalTendency = 0.4,
            BlurPreservationTendency = 0.65,
            Priority = 8,
            Notes = "Natural, consistent.",
        },
        new UpscaleModelProfile
        {
            Id = "swin2SR-realworld-sr-x4-64-bsrgan-psnr",
            DisplayName = "Swin2SR Real-world x4",
            ModelFile = "swin2SR-realworld-sr-x4-64-bsrgan-psnr.onnx",
            SupportedContentKinds = PhotoKinds,
            SupportsDynamicInput = true,
            HallucinationTendency = 0.35,
            SharpeningTendency = 0.4,
            NoiseRemovalTendency = 0.4,
            BlurPreservationTendency = 0.6,
            Priority = 7,
            Notes = "Real-world photo.",
        },
        new UpscaleModelProfile
        {
            Id = "4xClearRealityV1_fp32_op17",
            DisplayName = "4x ClearReality V1",
            ModelFile = "4xClearRealityV1_fp32_op17.onnx",
            SupportedContentKinds = PhotoKinds,
            HallucinationTendency = 0.45,
            SharpeningTendency = 0.6,
            NoiseRemovalTendency = 0.4,
            BlurPreservationTendency = 0.45,
            Priority = 6,
            Notes = "Crisper photo.",
        },
        new UpscaleModelProfile
        {
            Id = "4x-UltraSharpV2_fp32_op17",
            DisplayName = "4x UltraSharp V2",
            ModelFile = "4x-UltraSharpV2_fp32_op17.onnx",
            SupportedContentKinds = PhotoKinds,
            HallucinationTendency = 0.75,
            SharpeningTendency = 0.9,
            NoiseRemovalTendency = 0.3,
            BlurPreservationTendency = 0.2,
            Priority = 5,
            Notes = "Very aggressive detail — high hallucination; NOT for natural photos.",
        },
        new UpscaleModelProfile
        {
            Id = "RealESRGAN_x4plus_anime_6B",
            DisplayName = "Real-ESRGAN Anime 6B x4",
            ModelFile = "RealESRGAN_x4plus_anime_6B.onnx",
            SupportedContentKinds = new[] { ImageContentKind.Anime, ImageContentKind.Illustration },
            HallucinationTendency = 0.4,
            SharpeningTendency = 0.6,
            NoiseRemovalTendency = 0.5,
            BlurPreservationTendency = 0.4,
            Priority = 8,
            Notes = "Anime/illustration; clean lines and flat color.",
        },
        new UpscaleModelProfile
        {
            Id = "RealESRGAN_x2plus",
            DisplayName = "Real-ESRGAN x2plus",
            ModelFile = "RealESRGAN_x2plus.onnx",
            SupportedContentKinds = PhotoKinds,
            Scale = 2,
            HallucinationTendency = 0.35,
            SharpeningTendency = 0.4,
            NoiseRemovalTendency = 0.35,
            BlurPreservationTendency = 0.6,
            Priority = 4,
            Notes = "x2 only.",
        },
        new UpscaleModelProfile
        {
            Id = "gfpgan-1024",
            DisplayName = "GFPGAN (face restoration)",
            ModelFile = "gfpgan-1024.onnx",
            IsFaceRestoration = true,
            EnabledForAutomaticSelection = false,
            Priority = 0,
            Notes = "Face restoration — not a general full-image upscaler.",
        },
        new UpscaleModelProfile
        {
            Id = "codeformer",
            DisplayName = "CodeFormer (face restoration)",
            ModelFile = "codeformer.onnx",
            IsFaceRestoration = true,
            EnabledForAutomaticSelection = false,
            Priority = 0,
            Notes = "Face restoration — not a general full-image upscaler.",
        },
        new UpscaleModelProfile
        {
            Id = "swinir_denoising_color_25",
            DisplayName = "SwinIR Denoiser (color, σ25)",
            ModelFile = "swinir_denoising_color_25.onnx",
            IsDenoiser = true,
            Scale = 1,
            EnabledForAutomaticSelection = false,
            Priority = 0,
            Notes = "Denoiser — not an x4 upscaler.",
        }
    };

    /// <summary>
    /// Existence is tested as modelsRoot joined with ModelFile, e.g.
    /// models/real_esrgan_x4plus.onnx. A missing file drops the profile, and the remaining ones
    /// come back as a new list in catalog order, each after the metadata override.
    /// </summary>
    public static IReadOnlyList<UpscaleModelProfile> GetAvailable(string modelsRoot) =>
        BuiltIn
            .Where(p => File.Exists(Path.Combine(modelsRoot, p.ModelFile)))
            .Select(p => ApplyMetadataOverride(p, modelsRoot))
            .ToList();

    /// <summary>
    /// Built on GetAvailable, so a metadata scale of 1 removes a profile here, and a metadata scale
    /// of 2 or more on a 1x entry would let it through unless its flags exclude it.
    /// </summary>
    public static IReadOnlyList<UpscaleModelProfile> GetAutomaticCandidates(string modelsRoot) =>
        GetAvailable(modelsRoot)
            .Where(p => p.EnabledForAutomaticSelection && !p.IsFaceRestoration && !p.IsDenoiser && p.Scale >= 2)
            .ToList();

    /// <summary>
    /// Returns the profile unchanged when no metadata file exists or when anything fails. Otherwise
    /// it returns a copy with up to four fields taken from the JSON.
    /// </summary>
    private static UpscaleModelProfile ApplyMetadataOverride(UpscaleModelProfile profile, string modelsRoot)
    {
        try
        {
            // The sidecar name swaps the model extension, e.g. swinir_realsr_x4.onnx looks for
            // swinir_realsr_x4.metadata.json in the same root.
            var metaPath = Path.Combine(modelsRoot,
                Path.GetFileNameWithoutExtension(profile.ModelFile) + ".metadata.json");
            if (!File.Exists(metaPath)) return profile;

            using var doc = JsonDocument.Parse(File.ReadAllText(metaPath));
            var root = doc.RootElement;

            // Each key falls back to the profile's current value when it is absent or of the wrong
            // JSON kind. A file with only "scale": 2 therefore changes Scale and leaves the tile
            // size and ranges as they were.
            var scale = TryInt(root, "scale") ?? profile.Scale;
            // tile_size wins over input_size, e.g. {"input_size": 64} with no tile_size yields a
            // TileSize of 64.
            var tile = TryInt(root, "tile_size") ?? TryInt(root, "input_size") ?? profile.TileSize;
            var inputRange = TryString(root, "input_range") ?? profile.InputRange;
            var outputRange = TryString(root, "output_range") ?? profile.OutputRange;

            // `with` copies the record, so the BuiltIn instance is never modified and every
            // GetAvailable call reads the file again.
            return profile with
            {
                Scale = scale,
                TileSize = tile,
                InputRange = inputRange,
                OutputRange = outputRange,
            };
        }
        catch
        {
            // All exceptions land here, including unreadable files, malformed JSON, a root that is
            // not an object, and numbers GetInt32 cannot hold, such as 2.5. In that case no
            // override is applied at all, even for keys that parsed.
            return profile;
        }
    }

    /// <summary>
    /// Returns null for a missing key or a non-number. A number outside Int32 or with a fraction
    /// throws, and ApplyMetadataOverride catches that.
    /// </summary>
    private static int? TryInt(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;

    /// <summary>
    /// Returns null for a missing key or any non-string value, including JSON null, so the caller's
    /// fallback applies.
    /// </summary>
    private static string? TryString(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
