/*
 * Runs one image through a fixed chain of analyzers and assembles their outputs into a single
 * report. The chain is subject detection, faces, saliency, composition, focus, crop suggestion and
 * edge artifacts. Later stages consume earlier results: composition takes the primary subject,
 * faces and saliency summary; focus also gets the full subject list; crop suggestion reuses the
 * composition observations. The finished report is saved to the catalog as compact JSON tagged
 * with the analysis version, and review badges derived from it are written after that. Failures in
 * edge-artifact detection and badge saving are logged and absorbed, while failures in the other
 * stages or the JSON save propagate to the caller.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services.VisualIntelligence;

public sealed class VisualAnalysisService : IVisualAnalysisService
{
	/// <summary>
	/// Written into every report and every stored record, and exposed unchanged through
	/// CurrentAnalysisVersion.
	/// </summary>
	private const string AnalysisVersion = "visual-analysis-mvp-v7";
	/// <summary>
	/// Web defaults give camelCase property names and case-insensitive reading; disabling
	/// indentation keeps the stored JSON on one compact line.
	/// </summary>
	private static readonly JsonSerializerOptions AnalysisJsonOptions = new(JsonSerializerDefaults.Web)
	{
		WriteIndented = false
	};

	private readonly IAnalysisImageService _analysisImageService;
	private readonly ICatalogService _catalogService;
	private readonly ISubjectDetectionService _subjectDetectionService;
	private readonly IFaceDetectionService _faceDetectionService;
	private readonly ISaliencyAnalysisService _saliencyAnalysisService;
	private readonly ICompositionAnalysisService _compositionAnalysisService;
	private readonly IFocusAnalysisService _focusAnalysisService;
	private readonly ICropSuggestionService _cropSuggestionService;
	private readonly IEdgeArtifactTrimService _edgeArtifactTrimService;
	private readonly IEdgeArtifactTrimSettingsStore _edgeArtifactTrimSettingsStore;
	private readonly IVisualAnalysisAvailabilityService _availabilityService;
	private readonly ILocalizationService _localizationService;
	private readonly ILogger<VisualAnalysisService> _logger;

	public string CurrentAnalysisVersion => AnalysisVersion;

	public VisualAnalysisService(
		IAnalysisImageService analysisImageService,
		ICatalogService catalogService,
		ISubjectDetectionService subjectDetectionService,
		IFaceDetectionService faceDetectionService,
		ISaliencyAnalysisService saliencyAnalysisService,
		ICompositionAnalysisService compositionAnalysisService,
		IFocusAnalysisService focusAnalysisService,
		ICropSuggestionService cropSuggestionService,
		IEdgeArtifactTrimService edgeArtifactTrimService,
		IEdgeArtifactTrimSettingsStore edgeArtifactTrimSettingsStore,
		IVisualAnalysisAvailabilityService availabilityService,
		ILocalizationService localizationService,
		ILogger<VisualAnalysisService> logger)
	{
		_analysisImageService = analysisImageService;
		_catalogService = catalogService;
		_subjectDetectionService = subjectDetectionService;
		_faceDetectionService = faceDetectionService;
		_saliencyAnalysisService = saliencyAnalysisService;
		_compositionAnalysisService = compositionAnalysisService;
		_focusAnalysisService = focusAnalysisService;
		_cropSuggestionService = cropSuggestionService;
		_edgeArtifactTrimService = edgeArtifactTrimService;
		_edgeArtifactTrimSettingsStore = edgeArtifactTrimSettingsStore;
		_availabilityService = availabilityService;
		_localizationService = localizationService;
		_logger = logger;
	}

	/// <summary>
	/// All three preconditions are checked before any analysis work, so a bad path or an
	/// unavailable feature throws without touching the image cache or the catalog.
	/// </summary>
	public async Task<VisualAnalysisReport> AnalyzeImageAsync(
		string filePath,
		IProgress<VisualAnalysisProgress>? progress = null,
		CancellationToken ct = default)
	{
		// An empty or whitespace path and a nonexistent file share the same localized message but
		// throw different exception types.
		if (string.IsNullOrWhiteSpace(filePath))
			throw new InvalidOperationException(_localizationService.GetString("VisualAnalysis_Error_FileMissing"));

		if (!File.Exists(filePath))
			throw new FileNotFoundException(_localizationService.GetString("VisualAnalysis_Error_FileMissing"), filePath);

		if (!_availabilityService.VisualAnalysisAvailable)
			throw new InvalidOperationException(_localizationService.GetString("VisualAnalysis_Error_Unavailable"));

		progress?.Report(new VisualAnalysisProgress { Stage = VisualAnalysisStage.Prepare, Percent = 5 });
		// The using declaration keeps the image alive until the method returns, so every later
		// stage and the TechnicalDetails strings can still read it.
		using var image = await _analysisImageService.GetOrCreateAsync(filePath, ct).ConfigureAwait(false);
		progress?.Report(new VisualAnalysisProgress { Stage = VisualAnalysisStage.Subject, Percent = 18 });
		var subjectDetection = await _subjectDetectionService.DetectAsync(image, ct).ConfigureAwait(false);
		progress?.Report(new VisualAnalysisProgress { Stage = VisualAnalysisStage.Faces, Percent = 32 });
		var faceDetection = await _faceDetectionService.DetectAsync(image, ct).ConfigureAwait(false);
		progress?.Report(new VisualAnalysisProgress { Stage = VisualAnalysisStage.Saliency, Percent = 48 });
		using var saliency = await _saliencyAnalysisService.AnalyzeAsync(image, ct).ConfigureAwait(false);
		progress?.Report(new VisualAnalysisProgress { Stage = VisualAnalysisStage.Composition, Percent = 64 });
		var composition = _compositionAnalysisService.Analyze(image,
			subjectDetection.PrimarySubject, faceDetection.Faces, saliency.Summary);
		progress?.Report(new VisualAnalysisProgress { Stage = VisualAnalysisStage.Focus, Percent = 78 });
		var focus = await _focusAnalysisService.AnalyzeAsync(image,
			subjectDetection.PrimarySubject, subjectDetection.Subjects, faceDetection.Faces, saliency.Summary, ct)
			.ConfigureAwait(false);
		progress?.Report(new VisualAnalysisProgress { Stage = VisualAnalysisStage.Crop, Percent = 88 });
		var crop = _cropSuggestionService.Suggest(image,
			subjectDetection.PrimarySubject, saliency.Summary, composition.Observations);
		// When the crop stage adds nothing, the composition list is reused as is; otherwise a new
		// list holds composition items first, then crop items. For example, 3 composition
		// observations plus 1 from crop give 4, with the crop one last. This combined list is what
		// BuildReviewBadges scans for warnings.
		IReadOnlyList<VisualObservation> compositionObservations = crop.Observations.Count == 0
			? composition.Observations
			: [.. composition.Observations, .. crop.Observations];
		progress?.Report(new VisualAnalysisProgress { Stage = VisualAnalysisStage.Persist, Percent = 92 });
		// Edge detection works from the file path rather than the analysis image, and it returns
		// NotAnalyzed instead of throwing on any failure except cancellation.
		var edgeArtifacts = await DetectEdgeArtifactsAsync(filePath, ct).ConfigureAwait(false);
		// The timestamp is captured once so the report and the stored record carry the identical
		// CreatedUtc.
		var createdUtc = DateTime.UtcNow;
		// The TechnicalDetails strings are formatted with the current culture: P0 turns a crop
		// fraction of 0.12 into about "12%", and 0.000 prints saliency coverage to three decimals.
		var report = new VisualAnalysisReport
		{
			AnalysisVersion = AnalysisVersion,
			FilePath = filePath,
			CreatedUtc = createdUtc,
			SourceWidth = image.SourceWidth,
			SourceHeight = image.SourceHeight,
			AnalysisWidth = image.AnalysisWidth,
			AnalysisHeight = image.AnalysisHeight,
			ExecutionProvider = subjectDetection.ExecutionProvider,
			UsedGpu = subjectDetection.UsedGpu,
			HasFaces = faceDetection.Faces.Count > 0,
			PrimarySubject = subjectDetection.PrimarySubject,
			Subjects = subjectDetection.Subjects,
			Faces = faceDetection.Faces,
			Saliency = saliency.Summary,
			CompositionObservations = compositionObservations,
			FocusObservations = focus.Observations,
			FocusSummary = focus.Summary,
			CropSuggestion = crop.Suggestion,
			EdgeArtifacts = edgeArtifacts,
			TechnicalDetails =
			[
				$"Provider: {subjectDetection.ExecutionProvider}",
				$"Source size: {image.SourceWidth}x{image.SourceHeight}",
				$"Analysis size: {image.AnalysisWidth}x{image.AnalysisHeight}",
				$"Analysis cache: {(image.CacheHit ? "hit" : "miss")}",
				$"Subjects: {subjectDetection.Subjects.Count}",
				$"Faces: {faceDetection.Faces.Count}",
				$"Saliency coverage: {saliency.Summary.CoverageRatio:0.000}",
				$"Focus scene: {focus.Summary.SceneType}",
				$"Focus target: {focus.Summary.TargetStrategy}",
				$"Focus class: {focus.Summary.Classification}",
				$"Crop reduction: {crop.Suggestion.EstimatedCropPercent:P0}",
				$"Crop result MP: {crop.Suggestion.EstimatedResultMegapixels:0.0}",
				$"Crop minimum MP: {crop.Suggestion.MinimumResultMegapixels:0.0}",
				$"Crop confidence: {crop.Suggestion.Confidence:P0}",
				$"Edge artifacts: {edgeArtifacts.Status}",
				$"Edge trim (t/b/l/r): {edgeArtifacts.TrimTopPixels}/{edgeArtifacts.TrimBottomPixels}/{edgeArtifacts.TrimLeftPixels}/{edgeArtifacts.TrimRightPixels} px",
				$"Edge trim limit: {edgeArtifacts.MaxTrimPixelsPerSide} px / {edgeArtifacts.MaxTrimPercentPerSide:0.##}% per side"
			]
		};

		progress?.Report(new VisualAnalysisProgress { Stage = VisualAnalysisStage.Flags, Percent = 96 });
		// The analysis is saved before the badges; if the save throws, no badges are written,
		// whereas a badge failure only logs a warning.
		await PersistAnalysisAsync(filePath, report, createdUtc, ct).ConfigureAwait(false);
		await PersistReviewBadgesAsync(filePath, report, ct).ConfigureAwait(false);
		progress?.Report(new VisualAnalysisProgress { Stage = VisualAnalysisStage.Complete, Percent = 100 });

		return report;
	}

	/// <summary>
	/// Settings are reloaded on every call. Cancellation is rethrown so a cancelled analysis is not
	/// reported as NotAnalyzed.
	/// </summary>
	private async Task<EdgeArtifactAnalysis> DetectEdgeArtifactsAsync(string filePath, CancellationToken ct)
	{
		try
		{
			var settings = await _edgeArtifactTrimSettingsStore.LoadAsync(ct).ConfigureAwait(false);
			return await _edgeArtifactTrimService.DetectAsync(filePath, settings, ct).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Edge artifact detection failed for {FilePath}.", filePath);
			return EdgeArtifactAnalysis.NotAnalyzed;
		}
	}

	/// <summary>
	/// Returns the catalog record directly, with no comparison against the current analysis
	/// version.
	/// </summary>
	public Task<StoredVisualAnalysisRecord?> GetStoredAnalysisAsync(
		string filePath,
		CancellationToken ct = default)
		=> _catalogService.GetVisualAnalysisAsync(filePath, ct);

	private async Task PersistAnalysisAsync(
		string filePath,
		VisualAnalysisReport report,
		DateTime createdUtc,
		CancellationToken ct)
	{
		// The full report, including TechnicalDetails, is serialized, so the stored JSON mirrors
		// what AnalyzeImageAsync returns.
		var json = JsonSerializer.Serialize(report, AnalysisJsonOptions);
		await _catalogService.SaveVisualAnalysisAsync(
			filePath,
			new StoredVisualAnalysisRecord
			{
				AnalysisVersion = report.AnalysisVersion,
				AnalysisJson = json,
				CreatedUtc = createdUtc
			},
			ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Skips the catalog call entirely when no badge applies. Otherwise it passes the badges with
	/// an empty array as the third argument.
	/// </summary>
	private async Task PersistReviewBadgesAsync(
		string filePath,
		VisualAnalysisReport report,
		CancellationToken ct)
	{
		var badges = BuildReviewBadges(report);
		if (badges.Count == 0)
			return;

		// This catch takes every exception, including cancellation, so a failure here is logged
		// and the already saved analysis stands.
		try
		{
			await _catalogService.UpdateReviewBadgesAsync(filePath, badges, Array.Empty<string>(), ct)
				.ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Could not persist visual review badges for {FilePath}.", filePath);
		}
	}

	/// <summary>
	/// At most two badges result: PO is decided independently, and PC and PI exclude each other.
	/// For example, an out-of-focus classification with a usable crop gives {PO, PC}, while a good
	/// focus result with no usable crop but a composition warning gives {PI}.
	/// </summary>
	private static IReadOnlyCollection<string> BuildReviewBadges(VisualAnalysisReport report)
	{
		var badges = new HashSet<string>(StringComparer.Ordinal);
		// A null FocusSummary or null Classification skips PO; otherwise the evaluator decides
		// from the classification alone.
		if (report.FocusSummary?.Classification is { } classification
			&& FocusQualityEvaluator.ShouldApplyPossibleOutOfFocusBadge(classification))
		{
			badges.Add("PO");
		}

		// Checks the combined composition and crop observations, so a warning raised by the crop
		// stage also counts.
		var hasWarning = report.CompositionObservations.Any(observation =>
			observation.Severity == VisualObservationSeverity.Warning);
		var cropSuggestion = report.CropSuggestion;
		// A crop counts only if it exists, was not omitted by constraints and has a non-empty
		// rectangle; when it counts, PI is not added even if warnings exist.
		if (cropSuggestion is not null
			&& !cropSuggestion.OmittedByConstraints
			&& !cropSuggestion.CropRect.IsEmpty)
		{
			badges.Add("PC");
		}
		else if (hasWarning)
		{
			badges.Add("PI");
		}

		return badges;
	}
}
