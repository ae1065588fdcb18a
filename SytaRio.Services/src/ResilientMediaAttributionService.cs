using System.Globalization;
using System.Text;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// Attributes any supported media file. Images go to the image attribution service unchanged.
/// A video is sampled into representative frames with ffmpeg; the facts stage sees every frame
/// in one request, the metadata stage writes the fields from those facts, and the keywords are
/// re-ranked against the keyword anchor frame. The audits carry every prompt and response.
/// </summary>
public sealed class ResilientMediaAttributionService : IMediaAttributionService
{
    private readonly IImageAttributionService _imageAttributionService;
    private readonly IAiProviderClient _aiProviderClient;
    private readonly IGlobalContextService _globalContextService;
    private readonly IKeywordProcessingService _keywordProcessingService;
    private readonly INavigationStateService _navigationStateService;
    private readonly IVideoMetadataProbeService _videoProbeService;
    private readonly FfmpegVideoAttributionFrameService _frameService;
    private readonly SeoFormatterEngine _seoFormatterEngine;
    private readonly AiAttributionResponseNormalizer _responseNormalizer;
    private readonly AttributionRecoveryEngine _recoveryEngine;
    private readonly ILogger<ResilientMediaAttributionService> _logger;

    public ResilientMediaAttributionService(
        IImageAttributionService imageAttributionService,
        IAiProviderClient aiProviderClient,
        IGlobalContextService globalContextService,
        IKeywordProcessingService keywordProcessingService,
        INavigationStateService navigationStateService,
        IVideoMetadataProbeService videoProbeService,
        FfmpegVideoAttributionFrameService frameService,
        SeoFormatterEngine seoFormatterEngine,
        AiAttributionResponseNormalizer responseNormalizer,
        AttributionRecoveryEngine recoveryEngine,
        ILogger<ResilientMediaAttributionService> logger)
    {
        _imageAttributionService = imageAttributionService;
        _aiProviderClient = aiProviderClient;
        _globalContextService = globalContextService;
        _keywordProcessingService = keywordProcessingService;
        _navigationStateService = navigationStateService;
        _videoProbeService = videoProbeService;
        _frameService = frameService;
        _seoFormatterEngine = seoFormatterEngine;
        _responseNormalizer = responseNormalizer;
        _recoveryEngine = recoveryEngine;
        _logger = logger;
    }

    public async Task<ImageAttributionResult> GenerateMetadataAsync(string filePath, CancellationToken ct)
    {
        AttributionPromptSettings settings = await _navigationStateService.GetAttributionPromptSettingsAsync(ct).ConfigureAwait(false);
        return await GenerateMetadataAsync(filePath, settings, ct).ConfigureAwait(false);
    }

    public async Task<ImageAttributionResult> GenerateMetadataAsync(string filePath, AttributionPromptSettings settings, CancellationToken ct)
    {
        // Anything not recognised as a video goes to the image service untouched, including its
        // own missing-file handling; the checks below apply only to videos.
        if (!MediaFileSupport.IsVideoPath(filePath))
        {
            return await _imageAttributionService.GenerateMetadataAsync(filePath, settings, ct).ConfigureAwait(false);
        }

        if (!File.Exists(filePath))
        {
            return new ImageAttributionResult { IsSuccess = false, ErrorMessage = "The selected video file no longer exists." };
        }

        var snapshot = await _videoProbeService.ProbeAsync(filePath, ct).ConfigureAwait(false);
        // The await using keeps the sampling result alive for the whole method; it is disposed
        // only when the method returns, after keyword ranking has used the anchor frame.
        await using VideoFrameSamplingResult frames = await _frameService.ExtractRepresentativeFramesAsync(filePath, snapshot, ct).ConfigureAwait(false);
        // Zero frames ends the call here, before any model request; later steps rely on at least
        // one frame path.
        if (frames.Samples.Count == 0)
        {
            return new ImageAttributionResult
            {
                IsSuccess = false,
                ErrorMessage = "No frames could be extracted from the video (is ffmpeg installed?)."
            };
        }

        // Declared outside the try so a failure result can still carry every prompt and response
        // recorded before the exception.
        var requestAudit = new StringBuilder();
        var responseAudit = new StringBuilder();
        try
        {
            string globalContext = _globalContextService.GetContext();
            IReadOnlyList<string> framePaths = frames.Samples.Select(static sample => sample.FramePath).ToList();
            // snapshot may be null; the note then leaves out the duration.
            string videoNote = BuildVideoNote(frames.Samples.Count, snapshot?.Duration);

            AttributionVisionFacts facts = await ExtractFactsAsync(settings, globalContext, videoNote, framePaths, requestAudit, responseAudit, ct).ConfigureAwait(false);
            (AttributionRecoveryResult recovery, bool parsedStructured) = await GenerateMetadataFromFactsAsync(settings, globalContext, facts, requestAudit, responseAudit, ct).ConfigureAwait(false);
            // When no model draft is usable, a draft is built from the facts alone and recovered
            // again; the result no longer reflects parsed model output, hence false.
            if (!recovery.IsUsable)
            {
                recovery = _recoveryEngine.Recover(_recoveryEngine.CreateFallbackDraft(facts, settings), settings, facts);
                parsedStructured = false;
            }

            // Even the fact-based draft can lack a required field; its missing-fields message,
            // when present, becomes the error.
            if (!recovery.IsUsable)
            {
                return new ImageAttributionResult
                {
                    IsSuccess = false,
                    ErrorMessage = string.IsNullOrWhiteSpace(recovery.MissingFieldsMessage)
                        ? "The AI model did not return usable Title, Headline, and Description."
                        : $"The AI model returned incomplete metadata: {recovery.MissingFieldsMessage}",
                    RawRequest = requestAudit.ToString(),
                    RawResponse = responseAudit.ToString()
                };
            }

            AttributionMetadataDraft draft = recovery.Draft;
            // Falls back to the first sampled frame when no anchor was chosen; the zero-frame
            // check above makes index 0 valid.
            IReadOnlyList<string> keywords = await RankKeywordsAsync(frames.KeywordAnchorFramePath ?? framePaths[0], draft.Keywords, settings, filePath, ct).ConfigureAwait(false);
            return new ImageAttributionResult
            {
                IsSuccess = true,
                ParsedStructuredOutput = parsedStructured,
                Title = draft.Title,
                Headline = draft.Headline,
                Description = draft.Description,
                PrimaryCategory = draft.PrimaryCategory,
                SupplementalCategories = draft.SupplementalCategories,
                Keywords = keywords,
                RawRequest = requestAudit.ToString(),
                RawResponse = responseAudit.ToString()
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            // Only these two exception types become a failed result with the audits attached;
            // cancellation and every other exception propagate.
            _logger.LogWarning(ex, "AI metadata generation failed for video {FilePath}", filePath);
            return new ImageAttributionResult
            {
                IsSuccess = false,
                ErrorMessage = ex.Message,
                RawRequest = requestAudit.ToString(),
                RawResponse = responseAudit.ToString()
            };
        }
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator whatever the machine's locale. The
    /// "0.#" format keeps at most one decimal: 12.34 s prints as 12.3, 12.0 as 12, 12.96 as 13.
    /// </summary>
    private static string BuildVideoNote(int frameCount, TimeSpan? duration)
        => duration is { } length
            ? string.Create(CultureInfo.InvariantCulture, $"The {frameCount} attached images are frames sampled in order from one video of {length.TotalSeconds:0.#} seconds. Describe the video as a whole, not a single frame.")
            : $"The {frameCount} attached images are frames sampled in order from one video. Describe the video as a whole, not a single frame.";

    /// <summary>
    /// Runs up to EffectiveModelAttemptCount attempts, each sending all frames in one request and
    /// telling the prompt builder which attempt it is. A response without useful facts moves on to
    /// the next attempt; an InvalidOperationException or TimeoutException is recorded and retried,
    /// except on the last attempt, where it is rethrown. If every attempt yields nothing useful, or
    /// the count is below one, the user's hints stand in. Scene uses ContextHint only when
    /// PromptHint is null; a blank PromptHint gives an empty scene.
    /// </summary>
    private async Task<AttributionVisionFacts> ExtractFactsAsync(
        AttributionPromptSettings settings,
        string globalContext,
        string videoNote,
        IReadOnlyList<string> framePaths,
        StringBuilder requestAudit,
        StringBuilder responseAudit,
        CancellationToken ct)
    {
        int maxAttempts = settings.EffectiveModelAttemptCount;
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            // The video note is prepended on every attempt, so retries still present the frames as
            // one video.
            string prompt = videoNote + Environment.NewLine + Environment.NewLine
                + _seoFormatterEngine.BuildVisionFactsPrompt(settings, globalContext, attempt, maxAttempts);
            AppendAudit(requestAudit, "VisionFactsPrompt", attempt, prompt);
            try
            {
                string raw = await _aiProviderClient.GenerateAsync(prompt, framePaths, settings, ct).ConfigureAwait(false);
                AppendAudit(responseAudit, "VisionFactsResponse", attempt, raw);
                var normalization = _responseNormalizer.NormalizeVisionFactsResponse(raw);
                if (normalization.Facts.HasUsefulContent)
                {
                    return normalization.Facts;
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
            {
                AppendAudit(responseAudit, "VisionFactsError", attempt, ex.Message);
                if (attempt >= maxAttempts)
                {
                    throw;
                }
            }
        }

        // No usable facts: the user's hints stand in, as for images.
        return new AttributionVisionFacts
        {
            Subject = settings.ObjectHint?.Trim() ?? string.Empty,
            Location = settings.PlaceHint?.Trim() ?? string.Empty,
            Scene = settings.PromptHint?.Trim() ?? settings.ContextHint?.Trim() ?? string.Empty
        };
    }

    /// <summary>
    /// Sends text only; the frames reach this stage only through the facts. A usable draft that
    /// needs no repair returns at once. Otherwise the first result is kept and replaced only by the
    /// first usable one while the kept one is unusable, so among usable results the earliest wins.
    /// As in the facts stage, only the last attempt's exception is rethrown.
    /// </summary>
    private async Task<(AttributionRecoveryResult Recovery, bool ParsedStructured)> GenerateMetadataFromFactsAsync(
        AttributionPromptSettings settings,
        string globalContext,
        AttributionVisionFacts facts,
        StringBuilder requestAudit,
        StringBuilder responseAudit,
        CancellationToken ct)
    {
        int maxAttempts = settings.EffectiveModelAttemptCount;
        (AttributionRecoveryResult Recovery, bool ParsedStructured)? best = null;
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            string prompt = _seoFormatterEngine.BuildMetadataPrompt(settings, globalContext, facts, attempt, maxAttempts);
            AppendAudit(requestAudit, "MetadataPrompt", attempt, prompt);
            try
            {
                string raw = await _aiProviderClient.GenerateAsync(prompt, settings, ct).ConfigureAwait(false);
                AppendAudit(responseAudit, "MetadataResponse", attempt, raw);
                var normalization = _responseNormalizer.NormalizeMetadataResponse(raw, settings);
                var recovery = _recoveryEngine.Recover(normalization.Draft, settings, facts);
                if (recovery.IsUsable && !recovery.NeedsMetadataRepair)
                {
                    return (recovery, normalization.ParsedStructuredOutput);
                }

                if (best is null || (recovery.IsUsable && !best.Value.Recovery.IsUsable))
                {
                    best = (recovery, normalization.ParsedStructuredOutput);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
            {
                AppendAudit(responseAudit, "MetadataError", attempt, ex.Message);
                if (attempt >= maxAttempts)
                {
                    throw;
                }
            }
        }

        // best is null only when no attempt ran, that is when the attempt count is below one:
        // every completed attempt sets it, and a failing last attempt throws.
        return best ?? (new AttributionRecoveryResult(), false);
    }

    /// <summary>
    /// An empty scoring result keeps the model's keywords. Any failure does too, except billing,
    /// unsupported-model and cancellation exceptions, which propagate to the caller.
    /// </summary>
    private async Task<IReadOnlyList<string>> RankKeywordsAsync(
        string anchorFramePath,
        IReadOnlyList<string> keywords,
        AttributionPromptSettings settings,
        string filePath,
        CancellationToken ct)
    {
        try
        {
            List<KeywordScore> scored = await _keywordProcessingService.ProcessKeywordsAsync(
                anchorFramePath,
                keywords.ToList(),
                settings.EffectiveKeywordsCount,
                settings.SingleWordKeywordsOnly,
                ct).ConfigureAwait(false);
            return scored.Count > 0 ? scored.Select(static item => item.Keyword).ToList() : keywords;
        }
        catch (Exception ex) when (ex is not AiProviderBillingException and not OpenAiAttributionModelUnsupportedException and not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Keyword post-processing failed for video {FilePath}; keeping the model keywords.", filePath);
            return keywords;
        }
    }

    /// <summary>
    /// Each section is a bracketed header with its attempt number, then the trimmed content, then a
    /// blank line; null content leaves an empty line.
    /// </summary>
    private static void AppendAudit(StringBuilder builder, string sectionName, int attempt, string? content)
    {
        builder.AppendLine($"[{sectionName} Attempt {attempt}]");
        builder.AppendLine(content?.Trim() ?? string.Empty);
        builder.AppendLine();
    }
}
