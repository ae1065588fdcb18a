namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// <see cref="IUpscaleStrategySelector"/> that maps classification + restoration signals to a
/// <see cref="UpscaleStrategyDecision"/> using a readable, logged rule table.
///
/// <para>Rules:</para>
/// <list type="bullet">
///   <item><description>Primary kind per mapping table below</description></item>
///   <item><description>Confidence &lt; 0.4 → ConservativeFallback profile (unknown content)</description></item>
///   <item><description>All restoration-protection flags are set from the restoration signal levels</description></item>
///   <item><description><c>RecommendedOverlap</c> = 32; <c>SelectedModelId</c> = "real_esrgan_x4plus"</description></item>
/// </list>
/// </summary>
public sealed class ContentAwareUpscaleStrategySelector : IUpscaleStrategySelector
{
    public const int DefaultOverlap = 32;

    public UpscaleStrategyDecision Select(ImageContentAnalysisResult analysis)
    {
        // The header-only analyzer always reports confidence 0, so its results always land here
        // and select ConservativeFallback.
        bool lowConfidence = analysis.ContentKindConfidence < 0.4;
        UpscaleProcessingProfile profile = lowConfidence
            ? UpscaleProcessingProfile.ConservativeFallback
            : MapProfile(analysis.PrimaryContentKind);

        // A non-photographic profile judged at moderate-but-not-high confidence could still be a
        // misclassified photo. Applying the conservative photographic profile there (smooth
        // backgrounds, no ringing) costs little on genuine non-photographic images and removes the
        // risk of deringing/sharpening thin natural-image edges.
        bool confuseRisk = !IsPhotographicProfile(profile)
            && analysis.ContentKindConfidence < 0.6;
        if (confuseRisk)
            profile = UpscaleProcessingProfile.ConservativeFallback;

        double neuralStrength = 1.0;
        const string modelId = "real_esrgan_x4plus";
        int overlap = DefaultOverlap;

        var reasons = new List<string>
        {
            $"Content kind {analysis.PrimaryContentKind} (confidence {analysis.ContentKindConfidence:0.00}) → {profile} profile.",
            "Model, neural strength (1.0) and overlap (32) unchanged this stage — only the logical profile and protection flags are set.",
        };
        if (confuseRisk)
        {
            reasons.Add($"Non-photographic kind at low confidence " +
                $"(<{0.6:0.00}) → conservative photographic profile so blur/background protections stay on.");
        }

        var warnings = new List<string>();
        if (lowConfidence)
        {
            warnings.Add(
                "Low classification confidence — conservative fallback profile.");
        }

        // Signals that were never measured count as 0, which turns every protection off and still
        // allows additional sharpening.
        double jpegArtifact = analysis.GlobalJpegArtifactLevel ?? 0d;
        double noise = analysis.GlobalNoiseLevel ?? 0d;
        double defocus = analysis.GlobalDefocusLevel ?? 0d;
        double oversharpen = analysis.ExistingOversharpenLevel ?? 0d;

        // All of these comparisons are strict except sharpening, so a level of exactly 0.4 still
        // allows extra sharpening but enables neither artifact nor denoise protection.
        bool preserveNaturalBlur = defocus > 0.5;                  // protects bokeh/defocus regions
        bool enableArtifactProtection = jpegArtifact > 0.4;
        bool enableFaceRestoration = false;
        bool enableTextProtection = analysis.HasText;              // preserve thin glyph strokes
        bool enableDenoiseProtection = noise > 0.4;
        bool allowAdditionalSharpening = oversharpen <= 0.4;       // no extra sharpening for already-oversharpened sources

        if (enableArtifactProtection)
        {
            reasons.Add($"High JPEG-artifact level ({jpegArtifact:0.00}) → compression-artifact protection.");
        }
        if (enableDenoiseProtection)
        {
            reasons.Add($"High noise level ({noise:0.00}) → denoise protection.");
        }
        if (preserveNaturalBlur)
        {
            reasons.Add($"High defocus level ({defocus:0.00}) → preserve natural blur.");
        }
        if (!allowAdditionalSharpening)
        {
            reasons.Add($"Source already sharpened ({oversharpen:0.00}) → suppress additional sharpening.");
        }

        return new UpscaleStrategyDecision
        {
            SelectedProfile = profile,
            SelectedModelId = modelId,
            NeuralStrength = neuralStrength,
            PreserveNaturalBlur = preserveNaturalBlur,
            EnableClassicalReference = false,
            EnableArtifactProtection = enableArtifactProtection,
            EnableFaceRestoration = enableFaceRestoration,
            EnableTextProtection = enableTextProtection,
            EnableDenoiseProtection = enableDenoiseProtection,
            AllowAdditionalSharpening = allowAdditionalSharpening,
            RecommendedOverlap = overlap,
            Reasons = reasons,
            Warnings = warnings,
        };
    }

    /// <summary>Whether a profile is one of the photographic ones (NaturalPhoto/Portrait/Animal/ConservativeFallback).</summary>
    private static bool IsPhotographicProfile(UpscaleProcessingProfile profile) => profile
        is UpscaleProcessingProfile.NaturalPhoto
        or UpscaleProcessingProfile.Animal
        or UpscaleProcessingProfile.Portrait
        or UpscaleProcessingProfile.ConservativeFallback;

    /// <summary>
    /// Any kind not listed here, Unknown included, falls through to ConservativeFallback, so adding
    /// a new kind without a mapping makes it photographic-conservative.
    /// </summary>
    private static UpscaleProcessingProfile MapProfile(ImageContentKind kind) => kind switch
    {
        ImageContentKind.PortraitPhoto => UpscaleProcessingProfile.Portrait,
        ImageContentKind.AnimalPhoto => UpscaleProcessingProfile.Animal,

        // Landscape/MacroPhoto/NightPhoto and general Photo all route to the general photographic profile.
        ImageContentKind.Photo
            or ImageContentKind.LandscapePhoto
            or ImageContentKind.MacroPhoto
            or ImageContentKind.NightPhoto => UpscaleProcessingProfile.NaturalPhoto,

        // Flat-shaded / painterly content maps to the illustration profile.
        ImageContentKind.Illustration
            or ImageContentKind.DigitalArt
            or ImageContentKind.Painting => UpscaleProcessingProfile.Illustration,

        ImageContentKind.Anime => UpscaleProcessingProfile.Anime,

        ImageContentKind.LineArt => UpscaleProcessingProfile.LineArt,

        // Text-dominant content shares the document profile.
        ImageContentKind.Document
            or ImageContentKind.TextHeavyImage => UpscaleProcessingProfile.Document,

        ImageContentKind.Screenshot => UpscaleProcessingProfile.Screenshot,

        ImageContentKind.GeneratedImage => UpscaleProcessingProfile.GeneratedArt,

        // Unknown / not measured, or no match in the table — safe fallback.
        _ => UpscaleProcessingProfile.ConservativeFallback,
    };
}
