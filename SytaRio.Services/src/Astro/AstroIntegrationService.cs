using SytaRio.Astro.Fits;
using SytaRio.Astro.Imaging;
using SytaRio.Astro.Integrate;
using SytaRio.Astro.Measure;
using SytaRio.Astro.Weights;
using SytaRio.AI.Abstractions;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using SytaRio.Data.Repositories;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Text.Json;

namespace SytaRio.Services.Astro;

/// <summary>
/// Combines the registered, analysed frames of a session into one stacked file.
///
/// Every included frame is decoded once into a scratch store on disk. The planner turns
/// the measured frame size and the memory budget into the number of rows held at once,
/// and each strip is then read back from the scratch store and combined, one channel at
/// a time. A mosaic of any size therefore takes a bounded amount of working memory.
/// </summary>
public sealed partial class AstroIntegrationService : IAstroIntegrationService
{
    /// <summary>
    /// The optional AI backends.
    /// </summary>
    private readonly IOnnxSessionFactory? _onnx;
    private readonly ILocalAiManagementService? _localAi;
    private readonly IAstroFileReader _reader;
    private readonly AstroSessionRepository _sessions;
    private readonly AstroFrameAnalysisRepository _analyses;
    private readonly AstroRegistrationRepository _registrations;
    private readonly AstroIntegrationRepository _integrations;
    private readonly AstroWeightService? _weights;
    private readonly ILogger<AstroIntegrationService> _logger;

    public AstroIntegrationService(
        IAstroFileReader reader,
        AstroSessionRepository sessions,
        AstroFrameAnalysisRepository analyses,
        AstroRegistrationRepository registrations,
        AstroIntegrationRepository integrations,
        ILogger<AstroIntegrationService> logger,
        AstroWeightService? weights = null,
        IOnnxSessionFactory? onnx = null,
        ILocalAiManagementService? localAi = null)
    {
        _onnx = onnx;
        _localAi = localAi;
        _reader = reader;
        _sessions = sessions;
        _analyses = analyses;
        _registrations = registrations;
        _integrations = integrations;
        _weights = weights;
        _logger = logger;
    }

    public async Task<AstroIntegrationRecord> IntegrateAsync(
        string catalogFolderPath,
        string sessionKey,
        AstroIntegrationOptions? options = null,
        IProgress<AstroIntegrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionKey);
        options ??= AstroIntegrationOptions.Default;

        string folder = NormalizeFolder(catalogFolderPath);
        string scratchDirectory = string.IsNullOrWhiteSpace(options.ScratchDirectory)
            ? Path.Combine(folder, ".sytario", "astro-scratch")
            : options.ScratchDirectory;

        // The source folder, the scratch store and the Stacked folder are read or written
        // for the whole run, so another Astro job must not begin in any of them.
        IAsyncDisposable access = await CatalogWorkAccess.AcquireFoldersAsync(
            new[] { folder, Path.GetFullPath(scratchDirectory), Path.Combine(folder, "Stacked") },
            ct).ConfigureAwait(false);
        await using (access)
        {
            string dbFilePath = CatalogStoragePathResolver.ResolveDatabasePath(folder, createIfMissing: true);
            DateTime startedUtc = DateTime.UtcNow;

            var stages = new Dictionary<string, long>(StringComparer.Ordinal);
            var total = System.Diagnostics.Stopwatch.StartNew();

            var sessions = await _sessions.GetSessionsAsync(dbFilePath, ct).ConfigureAwait(false);
            var session = sessions.FirstOrDefault(s => string.Equals(s.SessionKey, sessionKey, StringComparison.Ordinal));
            // When no session matches or it has no display name, the key names the output files.
            string outputName = string.IsNullOrWhiteSpace(session?.DisplayName) ? sessionKey : session!.DisplayName!;

            IReadOnlyList<AstroFrameAnalysis> analyses = await _analyses.GetBySessionAsync(dbFilePath, sessionKey, ct).ConfigureAwait(false);
            IReadOnlyList<AstroRegistration> registrations = await _registrations.GetBySessionAsync(dbFilePath, sessionKey, ct).ConfigureAwait(false);
            IReadOnlyList<AstroSessionFrame> frames = session is null
                ? Array.Empty<AstroSessionFrame>()
                : await _sessions.GetFramesAsync(dbFilePath, session.SessionId, ct).ConfigureAwait(false);

            if (analyses.Count == 0 || registrations.Count == 0)
            {
                _logger.LogWarning(
                    "[ASTRO-STACK] {Session} has {Analyses} analyses and {Registrations} registrations; it must be analysed and registered first.",
                    sessionKey, analyses.Count, registrations.Count);
                return Refused(
                    sessionKey, startedUtc, options,
                    analyses.Count == 0 ? AstroIntegrationFailure.MissingAnalysis : AstroIntegrationFailure.MissingRegistration,
                    analyses.Count == 0
                        ? "This session has not been analysed, so there are no weights and no normalization."
                        : "This session has not been registered, so there is nothing to align the frames onto.");
            }

            AstroRegistration? reference = registrations.FirstOrDefault(r => r.Status == AstroRegistrationStatus.Reference);
            if (reference is null)
            {
                _logger.LogWarning("[ASTRO-STACK] {Session} has no reference frame.", sessionKey);
                return Refused(sessionKey, startedUtc, options, AstroIntegrationFailure.MissingRegistration,
                    "This session has no reference frame; register it again.");
            }

            var referenceAnalysis = analyses.FirstOrDefault(a => string.Equals(a.RelativePath, reference.RelativePath, StringComparison.OrdinalIgnoreCase));
            if (referenceAnalysis is null)
            {
                _logger.LogWarning("[ASTRO-STACK] The reference {File} was never analysed.", reference.RelativePath);
                return Refused(sessionKey, startedUtc, options, AstroIntegrationFailure.MissingAnalysis,
                    $"The reference frame {Path.GetFileName(reference.RelativePath)} was never analysed.");
            }

            // --- Decide, before reading any pixels -------------------------------------
            var candidates = Choose(analyses, registrations, frames, referenceAnalysis, options);
            List<Candidate> chosen = candidates.Where(c => c.Record.Included).ToList();
            if (chosen.Count == 0)
            {
                _logger.LogWarning("[ASTRO-STACK] {Session} has no frame that could be stacked.", sessionKey);
                return Refused(sessionKey, startedUtc, options, AstroIntegrationFailure.NoUsableFrames,
                    "No frame of this session is registered and included.");
            }

            // A minimum below 1 is treated as 1.
            if (chosen.Count < Math.Max(1, options.MinimumFramesToStack))
            {
                // Stacking one frame writes a file that is a copy of that frame. The decode
                // and the staging are real work, and they are bought for nothing.
                _logger.LogInformation("[ASTRO-STACK] {Session} has {Count} frame(s) to stack, fewer than the {Minimum} that makes it worth doing.",
                    sessionKey, chosen.Count, options.MinimumFramesToStack);
                return Refused(sessionKey, startedUtc, options, AstroIntegrationFailure.TooFewFrames,
                    $"Only {chosen.Count} frame would be stacked. Stacking one frame produces a copy " +
                    "of it, and costs the decode and the staging to do so.");
            }

            long required = EstimateScratchBytes(folder, chosen, ct);
            string? scratchRefusal = CheckScratchSpace(scratchDirectory, required, options);
            if (scratchRefusal is not null)
            {
                _logger.LogWarning("[ASTRO-STACK] {Session}: {Reason}", sessionKey, scratchRefusal);
                return Refused(sessionKey, startedUtc, options, AstroIntegrationFailure.InsufficientScratchSpace, scratchRefusal, required);
            }

            _logger.LogInformation("[ASTRO-STACK] {Session} will stage {Required} MB in {Directory}.",
                sessionKey, required / (1024 * 1024), scratchDirectory);

            using var scratch = new AstroScratchStore(_reader, _logger, scratchDirectory);

            // --- Stage 1: decode every frame, once --------------------------------
            var decode = System.Diagnostics.Stopwatch.StartNew();
            int frameWidth = 0;
            int frameHeight = 0;
            // Masks are kept per frame so that the combine can use one exactly where
            // it was measured and not anywhere else.
            Dictionary<string, TrailSurvey> trailMasks = new(StringComparer.OrdinalIgnoreCase);
            int satelliteTrails = 0;

            // Sharpness is already stored per frame; it is handed to the trail search.
            Dictionary<string, double> fwhmByPath = analyses.ToDictionary(
                a => a.RelativePath, a => a.Measurements.FwhmMedian, StringComparer.OrdinalIgnoreCase);

            for (int index = 0; index < chosen.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                Candidate candidate = chosen[index];

                progress?.Report(new AstroIntegrationProgress
                {
                    Stage = AstroIntegrationStage.Decoding,
                    Completed = index,
                    Total = chosen.Count,
                    CurrentFileName = Path.GetFileName(candidate.Record.RelativePath)
                });

                var frame = scratch.Materialize(
                    candidate.Record.RelativePath,
                    Path.Combine(folder, candidate.Record.RelativePath),
                    ct,
                    options.RemoveSatelliteTrails,
                    fwhmByPath.GetValueOrDefault(candidate.Record.RelativePath, double.NaN));

                if (frame is null)
                {
                    // The file vanished between analysis and now. It cannot be
                    // weighted any more, so it leaves the stack rather than failing it.
                    candidate.Record = candidate.Record.WithExclusion(AstroExclusionReason.MissingFile);
                    continue;
                }

                if (frame.Trails is { Any: true } survey)
                {
                    trailMasks[candidate.Record.RelativePath] = survey;
                    satelliteTrails += survey.Count;
                }

                // The output grid is the reference frame's size. Registration maps every other
                // frame onto it.
                if (string.Equals(candidate.Record.RelativePath, reference.RelativePath, StringComparison.OrdinalIgnoreCase))
                {
                    frameWidth = frame.Width;
                    frameHeight = frame.Height;
                }
            }
            decode.Stop();
            stages["decode"] = decode.ElapsedMilliseconds;

            // A file can go missing between the analysis and this run, so re-check and
            // stop if nothing usable is left.
            chosen = candidates.Where(c => c.Record.Included).ToList();
            if (frameWidth == 0 || frameHeight == 0 || chosen.Count == 0)
            {
                _logger.LogWarning("[ASTRO-STACK] {Session} could not be read.", sessionKey);
                return Refused(sessionKey, startedUtc, options, AstroIntegrationFailure.UnreadableFrames,
                    "The frames of this session could not be read when the integration ran.");
            }

            // --- Stage 2: weight the staged frames ----------------------------------
            int channelCount = Math.Max(1, scratch.ChannelCount);
            AstroAiStatus aiStatus = await ApplyWeightsAsync(scratch, chosen, analyses, options, ct).ConfigureAwait(false);
            // A trail mask is attached only to frames that had one. Other frames keep their
            // contribution unchanged, so their pixels are never masked.
            List<FrameContribution> contributions = chosen
                .Select(c => trailMasks.TryGetValue(c.Record.RelativePath, out TrailSurvey? trails)
                    ? c.Frame with { Excluded = trails.Mask }
                    : c.Frame)
                .ToList();

            if (options.RemoveSatelliteTrails)
            {
                _logger.LogInformation("[ASTRO-STACK] {State}", satelliteTrails == 0
                    ? "Nothing crossed any frame of this session."
                    : $"{satelliteTrails} streak(s) across {trailMasks.Count} of {chosen.Count} frames " +
                      "are left out of the combine. Anything point-shaped is untouched.");
            }

            // --- Stage 3: plan resources from measured dimensions ------------------
            var stackOptions = new StackOptions
            {
                Method = options.Method switch
                {
                    AstroStackMethod.Average => StackMethod.Average,
                    AstroStackMethod.Median => StackMethod.Median,
                    // Minimum/maximum rejection has no combiner of its own; it is clipped like SigmaClip.
                    _ => StackMethod.SigmaClip
                },
                ClipSigma = options.ClipSigma
            };
            StripPlan plan = StripPlanner.Plan(
                frameWidth, frameHeight, contributions.Count, options.MemoryBudgetBytes, stackOptions.Method);
            _logger.LogInformation(
                "[ASTRO-STACK] {Session}: {Frames} frames, {Width}x{Height}, {Channels} channels, {Mode} at {Rows} rows in {Strips} strips, {Scratch} MB of scratch.",
                sessionKey, contributions.Count, frameWidth, frameHeight, channelCount,
                plan.Mode, plan.StripRows, plan.StripCount, scratch.BytesWritten / (1024 * 1024));

            // --- Stage 4: stream strips, one channel at a time ---------------------
            var combine = System.Diagnostics.Stopwatch.StartNew();
            var channels = new FloatPlane[channelCount];
            // The output diagnostic planes come from the first channel only.
            StackResult? stack = null;
            int stripsDone = 0;
            // There is one progress unit per strip per channel. With 3 channels and 12 strips, the
            // total is 36, and channel 2's strip 5 reports 2*12+5 = 29. Math.Max keeps the total
            // at least 1.
            int stripsTotal = Math.Max(1, channelCount * plan.StripCount);

            for (int channelIndex = 0; channelIndex < channelCount; channelIndex++)
            {
                ct.ThrowIfCancellationRequested();
                // The loop variable is copied so that each progress callback reports the channel
                // it was created for.
                int channel = channelIndex;
                int before = channel * plan.StripCount;

                StackResult result = StackEngine.Combine(
                    scratch.ChannelReader(channel),
                    contributions,
                    frameWidth,
                    frameHeight,
                    stackOptions,
                    plan,
                    new Progress<(int Done, int Total)>(p =>
                    {
                        stripsDone = before + p.Done;
                        progress?.Report(new AstroIntegrationProgress
                        {
                            Stage = AstroIntegrationStage.Combining,
                            Channel = channel + 1,
                            ChannelCount = channelCount,
                            Completed = stripsDone,
                            Total = stripsTotal,
                            Remaining = RemainingFromStrips(combine.Elapsed, stripsDone, stripsTotal)
                        });
                    }),
                    ct);

                channels[channel] = result.Image;
                // Only the first channel's result is kept, for the rejection counts and the
                // diagnostic planes. The channels after it contribute only their images.
                stack ??= result;
            }
            combine.Stop();
            stages["combine"] = combine.ElapsedMilliseconds;

            // --- Stage 5: write ----------------------------------------------------
            var write = System.Diagnostics.Stopwatch.StartNew();

            // What the data needs is not always what a viewer shows. The camera's
            // per-channel multipliers are applied to the viewable files only; the
            // numbers that are stored are never scaled.
            double[] balance = options.ApplyCameraWhiteBalance
                ? WhiteBalanceFactors(scratch.CameraWhiteBalance)
                : new[] { 1.0, 1.0, 1.0 };
            // The balance is logged only when red or blue differ from green. Green is always 1
            // after WhiteBalanceFactors.
            if (channelCount >= 3 && (balance[0] != 1 || balance[2] != 1))
            {
                _logger.LogInformation(
                    "[ASTRO-STACK] The viewable files carry the camera's balance: red x{Red:0.###}, blue x{Blue:0.###}.",
                    balance[0], balance[2]);
            }

            // All three of these are measured from the real pixels of this session, then carried to every channel.
            SkyColourCorrection sky = SkyColourCorrection.None;
            PlaneTilt[] tilts = new PlaneTilt[Math.Max(1, channelCount)];
            RadialGain vignette = RadialGain.None;
            double skyLevel = 0;
            double skyNoise = 0;
            SkySupport support = SkySupport.Everywhere;
            SkyMask? skyMask = null;
            if (channelCount >= 3
                && (options.SkyColour != AstroSkyColour.Preserve
                    || options.RemoveLightPollution
                    || options.RemoveVignetting
                    || options.ColourBoost > 0))
            {
                // Channel 1 (green, in an RGB stack) supplies the background model that is used to
                // find the sky, the sky level and the noise. That same model is used for channel
                // 1's tilt below, so channel 1 is never estimated twice.
                BackgroundModel firstBackground = BackgroundEstimator.Estimate(channels[1], BackgroundOptions.Default, ct);
                SkyMask found = SkyRegion.Find(firstBackground);
                _logger.LogInformation("[ASTRO-STACK] {Sky}",
                    found.IsWholeFrame ? "There is no horizon in the frame, so all of it is taken as sky."
                    : found.IsUsable ? $"The sky covers {found.Fraction:P0} of the frame."
                    : $"The sky covers {found.Fraction:P0} of the frame, which is too little to measure from.");
                skyMask = found;
                skyLevel = LightPollution.SkyLevel(firstBackground, found);
                skyNoise = LightPollution.NoiseOfTheSky(firstBackground, found);

                // What is not sky is excluded from the corrections below.
                if (found is { IsUsable: true, IsWholeFrame: false })
                {
                    support = SkySupport.From(found.IsSky, found.CellsX, found.CellsY, found.CellSize);
                }

                // The sky colour is taken from the same pixels that were just searched for the sky, so what is measured and what is stacked cannot disagree about where the sky is.
                if (options.SkyColour != AstroSkyColour.Preserve)
                {
                    sky = SkyBalance.Measure(channels, found,
                        options.SkyColour switch
                        {
                            AstroSkyColour.CoolNight => SkyColourTarget.CoolNight,
                            _ => SkyColourTarget.Neutral
                        });
                }

                if (options.RemoveVignetting)
                {
                    VignetteModel fitted = Vignetting.Measure(firstBackground, found);
                    // The vignette gain is handed to the gradient fit below, so vignetting has to
                    // be measured before the light pollution is fitted.
                    vignette = fitted.ToGain(frameWidth, frameHeight);
                    _logger.LogInformation("[ASTRO-STACK] The corners {State}.", fitted.Explain());
                }

                if (options.RemoveLightPollution)
                {
                    double floor = LightPollution.FloorFraction(firstBackground, found);
                    for (int channel = 0; channel < channelCount; channel++)
                    {
                        // Every other channel gets its own background model, but all of them are
                        // fitted against the sky mask and floor found on channel 1. This keeps the
                        // gradient removal consistent between channels.
                        BackgroundModel background = channel == 1 ? firstBackground : BackgroundEstimator.Estimate(channels[channel], BackgroundOptions.Default, ct);
                        // SkySuppression is a percentage clamped to 0..100 and passed as the
                        // fraction of sky that is kept. For example, 30 passes 0.7, and 150 is
                        // clamped to 100, which passes 0.
                        tilts[channel] = LightPollution.Fit(background, found, 1 - Math.Clamp(options.SkySuppression, 0, 100) / 100.0, options.CurvedBackground, vignette, floor);
                    }
                    _logger.LogInformation("[ASTRO-STACK] The light-pollution gradient was {State}; the sky is suppressed by {Asked} %{Floor}.",
                        tilts[0].Measured ? "fitted and removed from the viewable files" : "not measurable",
                        Math.Clamp(options.SkySuppression, 0, 100),
                        floor > 0 ? $", with a floor of {floor:P0} of its own brightness" : string.Empty);
                }
            }

            // A measured sky colour replaces the camera balance entirely. The two are never
            // multiplied together.
            double[] applied = ColourBalance(balance, sky);

            // The tightened planes replace the stretch input only.
            // The stored files keep reading the raw 'channels' array, so stored pixels still match the reported measurements exactly.
            var tighten = System.Diagnostics.Stopwatch.StartNew();
            FloatPlane[] stretched = TightenedFor(
                options, channels, channelCount, skyLevel, skyNoise, skyMask, progress, ct);
            tighten.Stop();
            // The tighten stage is timed only when TightenedFor returned new planes rather than
            // the raw array.
            if (stretched != channels) stages["tighten"] = tighten.ElapsedMilliseconds;

            Tiff16Scale scale = ScaleFor(stretched, channelCount, applied);
            ChromaBoost boost = BoostFor(options, channelCount, scale, applied, tilts, skyLevel, skyNoise);
            List<string> outputs = WriteOutputs(
                folder, outputName, sessionKey, channels, stretched, channelCount,
                options, applied, scale, tilts, vignette, support, boost, ct);

            // A rejection map is written only when something was rejected. An all-zero map would
            // carry no information.
            string rejection = options.WriteRejectionMap && stack is { RejectedSampleCount: > 0 }
                ? WriteRejectionMap(folder, outputName, stack, frameWidth, frameHeight, ct)
                : string.Empty;
            if (options.WriteRejectionMap && stack is { RejectedSampleCount: 0 })
            {
                _logger.LogInformation("[ASTRO-STACK] No sample was rejected, so no rejection map was written.");
            }

            string preview = WritePreview(folder, outputName, stretched, channelCount, applied, scale, tilts, vignette, support, boost, ct);

            write.Stop();
            stages["write"] = write.ElapsedMilliseconds;
            total.Stop();
            stages["total"] = total.ElapsedMilliseconds;

            var record = new AstroIntegrationRecord
            {
                SessionKey = sessionKey,
                StartedUtc = startedUtc,
                CompletedUtc = DateTime.UtcNow,
                SytaRioVersion = Version(),
                Options = options,
                ReferenceRelativePath = reference.RelativePath,
                Frames = candidates.Select(c => c.Record).ToList(),
                Width = frameWidth,
                Height = frameHeight,
                IncludedFrameCount = contributions.Count,
                IntegrationSeconds = 0,
                RejectedSampleCount = stack?.RejectedSampleCount ?? 0,
                ContributingSampleCount = stack?.ContributingSampleCount ?? 0,
                UncoveredPixelCount = stack?.UncoveredPixelCount ?? 0,
                ScratchBytes = scratch.BytesWritten,
                StackMode = plan.Mode.ToString(),
                StripRows = plan.StripRows,
                StripCount = plan.StripCount,
                Passes = plan.Passes,
                Outputs = outputs,
                RejectionMapPath = rejection,
                PreviewPath = preview,
                AiInfluence = aiStatus.Describe(),
                StageMilliseconds = stages
            };

            WriteSidecar(folder, outputs, record);
            // The record is stored even if cancellation is requested at this point, because the
            // outputs already exist on disk and would otherwise have no database entry.
            await _integrations.UpsertAsync(dbFilePath, record, CancellationToken.None).ConfigureAwait(false);

            _logger.LogInformation(
                "[ASTRO-STACK] {Session} combined {Frames} frames in {Elapsed} ms; {Rejected} samples rejected, {Uncovered} pixels uncovered.",
                sessionKey, contributions.Count, total.ElapsedMilliseconds, record.RejectedSampleCount, record.UncoveredPixelCount);

            return record;
        }
    }

    /// <summary>
    /// Turns each staged frame's stored measurements into a bounded weight, through
    /// <see cref="AstroWeightService"/>.
    ///
    /// If any frame has no stored analysis the whole set weights classically. A
    /// value from one path next to a substitute from the other is not a weight.
    /// </summary>
    private async Task<AstroAiStatus> ApplyWeightsAsync(
        AstroScratchStore scratch,
        List<Candidate> included,
        IReadOnlyList<AstroFrameAnalysis> analyses,
        AstroIntegrationOptions options,
        CancellationToken ct)
    {
        if (_weights is null) return AstroAiStatus.NotInstalled;

        var byPath = analyses.ToDictionary(a => a.RelativePath, StringComparer.OrdinalIgnoreCase);
        // Analyses that cannot be found are dropped here. The count comparison below then detects
        // any missing one.
        var matched = included.Select(c => byPath.GetValueOrDefault(c.Record.RelativePath)).Where(a => a is not null).Select(a => a!).ToList();
        // One missing analysis puts the whole set on classical weights, which keeps every weight
        // on the same scale.
        if (matched.Count != included.Count)
        {
            _logger.LogWarning("[ASTRO-STACK] {Matched} of {Total} staged frames have stored measurements; weighting classically.",
                matched.Count, included.Count);
            return AstroAiStatus.Failed("some staged frames had no stored measurements");
        }

        // Content quality needs pixels. Each strip that is read is reduced to one number and then thrown away, so this does not hold a frame.
        var readers = new IStackFrameReader[Math.Max(1, scratch.ChannelCount)];
        for (int channel = 0; channel < readers.Length; channel++) readers[channel] = scratch.ChannelReader(channel);

        AstroWeighting weighting = await _weights.WeighAsync(
            matched,
            (path, token) => Task.FromResult(Downscale(readers, path, token)),
            options.UseAiWeighting ? AiInfluence.Default : AiInfluence.None,
            profile: null,
            options.UseFrameWeights,
            ct).ConfigureAwait(false);

        var byRel = weighting.Frames.ToDictionary(f => f.RelativePath, StringComparer.OrdinalIgnoreCase);
        foreach (Candidate candidate in included)
        {
            // A frame that has no weight from the service keeps the weight it was given in Choose.
            if (!byRel.TryGetValue(candidate.Record.RelativePath, out AstroFrameWeighting? frame)) continue;

            candidate.Frame = candidate.Frame with { Weight = frame.Weight, LocalWeights = frame.LocalWeights };
            candidate.Record = candidate.Record.WithWeight(frame.Weight);
        }

        return weighting.Ai;
    }

    /// <summary>
    /// Means a frame into blocks of at most <paramref name="longSide"/> on its long side,
    /// reading one block of rows at a time and averaging across every channel: a grey image.
    /// </summary>
    private static (float[] Values, int Width, int Height)? Downscale(
        IReadOnlyList<IStackFrameReader> readers,
        string key,
        CancellationToken ct,
        int longSide = 1024)
    {
        if (readers.Count == 0) return null;

        (int width, int height) = readers[0].SizeOf(key);
        if (width < 1 || height < 1) return null;

        // Each block is the long side divided by longSide, rounded up. A 6000x4000 frame gives a
        // block of 6, so the output is 1000x666.
        int block = Math.Max(1, (int)Math.Ceiling(Math.Max(width, height) / (double)longSide));
        int w = Math.Max(1, width / block);
        int h = Math.Max(1, height / block);

        var sum = new double[(long)w * h];
        var count = new int[sum.Length];

        // This buffer holds one band of block rows, so memory is block times width floats rather
        // than a whole frame.
        var rows = new float[(long)block * width];

        // Every channel is added into the same sums, so the result is the mean over all channels,
        // a single grey plane.
        foreach (IStackFrameReader reader in readers)
        {
            for (int by = 0; by < h; by++)
            {
                ct.ThrowIfCancellationRequested();
                reader.ReadRows(key, by * block, block, rows, ct);
                for (int dy = 0; dy < block; dy++)
                {
                    int offset = dy * width;
                    // Columns beyond w*block and rows beyond h*block are dropped. These are at
                    // most block-1 pixels on each edge.
                    for (int bx = 0; bx < w * block; bx++)
                    {
                        float v = rows[offset + bx];
                        // Non-finite samples are skipped, and a block with no finite sample
                        // becomes NaN rather than zero.
                        if (!float.IsFinite(v)) continue;

                        int index = by * w + bx / block;
                        sum[index] += v;
                        count[index]++;
                    }
                }
            }
        }

        var values = new float[sum.Length];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = count[i] > 0 ? (float)(sum[i] / count[i]) : float.NaN;
        }

        return (values, w, h);
    }

    /// <summary>
    /// The scratch requirement: every staged frame decoded to 32-bit floats,
    /// <c>width x height x channels x 4</c> bytes each.
    /// </summary>
    private long EstimateScratchBytes(string folder, IReadOnlyList<Candidate> frames, CancellationToken ct)
    {
        // The first frame that can be opened gives the frame size; every frame shares it.
        foreach (Candidate candidate in frames)
        {
            ct.ThrowIfCancellationRequested();
            AstroFrameGeometry? geometry = _reader.TryReadGeometry(Path.Combine(folder, candidate.Record.RelativePath), ct);
            if (geometry is not null)
            {
                // Frames are assumed to share the first readable frame's size. For example,
                // 6000x4000 with 3 channels gives 288,000,000 bytes per frame, and 30 frames need
                // about 8.6 GB. If no frame can be read, the estimate is 0.
                return (long)geometry.Width * geometry.Height * Math.Max(1, geometry.ChannelCount) * sizeof(float) * frames.Count;
            }
        }

        return 0;
    }

    /// <summary>
    /// Returns the refusal reason, or null when the drive has room.
    /// </summary>
    private static string? CheckScratchSpace(string directory, long required, AstroIntegrationOptions options)
    {
        // A zero estimate means the size is unknown, and the check is skipped.
        if (required <= 0) return null;

        try
        {
            Directory.CreateDirectory(directory);
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory)) ?? directory);
            long available = drive.AvailableFreeSpace;
            // Headroom is added so that staging does not fill the drive to the last byte.
            long needed = required + options.ScratchHeadroomBytes;
            return available >= needed
                ? null
                : string.Create(CultureInfo.InvariantCulture,
                    $"Staging the decoded frames needs {required / 1024.0 / 1024 / 1024:0.1} GB in {directory}, " +
                    $"and {drive.Name} has {available / 1024.0 / 1024 / 1024:0.1} GB free. Choose a scratch directory on a drive with room.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Cannot tell; let the write reveal the real problem rather than guessing a refusal.
            return null;
        }
    }

    private static AstroIntegrationRecord Refused(
        string sessionKey,
        DateTime startedUtc,
        AstroIntegrationOptions options,
        AstroIntegrationFailure failure,
        string reason,
        long scratchBytes = 0)
        => new()
        {
            SessionKey = sessionKey,
            StartedUtc = startedUtc,
            CompletedUtc = DateTime.UtcNow,
            SytaRioVersion = Version(),
            Options = options,
            Failure = failure,
            FailureReason = reason,
            ScratchBytes = scratchBytes
        };

    /// <summary>
    /// Decides, once, which frames will be stacked and how heavily: exclusion of
    /// unregistered, unreviewed, user-rejected, rejected and trailed frames (a frame the user
    /// kept is not excluded for its Reject recommendation), normalization against the
    /// reference, and the weight.
    ///
    /// The decisions are taken here so that the number of contributions is known before
    /// the first strip is combined: <see cref="StripPlanner"/> sizes the strip from it.
    /// </summary>
    private static List<Candidate> Choose(
        IReadOnlyList<AstroFrameAnalysis> analyses,
        IReadOnlyList<AstroRegistration> registrations,
        IReadOnlyList<AstroSessionFrame> frames,
        AstroFrameAnalysis referenceAnalysis,
        AstroIntegrationOptions options)
    {
        var byRelativePath = registrations.ToDictionary(r => r.RelativePath, StringComparer.OrdinalIgnoreCase);
        var inclusionByPath = frames.ToDictionary(f => f.RelativePath, f => f.Inclusion, StringComparer.OrdinalIgnoreCase);
        var result = new List<Candidate>(analyses.Count);

        // Frames are ordered by path with ordinal comparison so the order of the contributions,
        // and of the record's frame list, is stable from run to run.
        foreach (AstroFrameAnalysis analysis in analyses.OrderBy(a => a.RelativePath, StringComparer.Ordinal))
        {
            byRelativePath.TryGetValue(analysis.RelativePath, out AstroRegistration? registration);
            AstroSessionInclusion inclusion = inclusionByPath.GetValueOrDefault(analysis.RelativePath, AstroSessionInclusion.Automatic);

            AstroExclusionReason reason = AstroExclusionReason.None;
            // The checks run in order and only the first reason is recorded. A frame with a failed
            // registration is never also reported as trailed.
            if (registration is null || registration.Status is AstroRegistrationStatus.Failed)
            {
                reason = AstroExclusionReason.FailedRegistration;
            }
            else if (registration.Status is AstroRegistrationStatus.NeedsReview)
            {
                reason = AstroExclusionReason.NeedsReview;
            }
            else if (inclusion == AstroSessionInclusion.UserReject)
            {
                reason = AstroExclusionReason.UserExcluded;
            }
            else if (inclusion != AstroSessionInclusion.UserKeep
                     && options.ExcludeRejectedFrames && analysis.Quality.Recommendation == AstroFrameRecommendation.Reject)
            {
                reason = AstroExclusionReason.AnalysisRejected;
            }
            else if (Trailed(analysis, options))
            {
                reason = AstroExclusionReason.Trailed;
            }

            // Normalization and weight are computed even for excluded frames, so the record shows
            // what they would have contributed.
            FrameNormalization normalization = FrameNormalizer.FromBackground(analysis.Measurements, referenceAnalysis.Measurements);

            double weight = options.UseFrameWeights
                ? Math.Clamp(analysis.Quality.Weight, 0.01, 1.0)
                : 1.0;

            result.Add(new Candidate(
                new AstroIntegrationFrame
                {
                    RelativePath = analysis.RelativePath,
                    HashPending = true,
                    Included = reason == AstroExclusionReason.None,
                    ExclusionReason = reason,
                    Weight = weight,
                    Transform = registration?.Transform ?? AstroTransform.Identity,
                    NormalizationAdditive = normalization.Additive,
                    NormalizationMultiplicative = normalization.Multiplicative
                },
                new FrameContribution(
                    analysis.RelativePath,
                    registration?.Transform ?? AstroTransform.Identity,
                    normalization,
                    analysis.Measurements.BackgroundMedian,
                    weight)));
        }

        return result;
    }

    /// <summary>
    /// A frame is trailed when enough stars were fitted to judge their shape (at least
    /// twelve), their median eccentricity is above the limit and the elongation points
    /// the same way across the field. With fewer stars the measured shape is noise, and
    /// a measurement that is not finite never marks a frame as trailed.
    /// </summary>
    private static bool Trailed(AstroFrameAnalysis analysis, AstroIntegrationOptions options)
    {
        // A limit of zero or below turns the trail test off.
        if (options.MaximumEccentricity <= 0)
        {
            return false;
        }

        AstroFrameMeasurements m = analysis.Measurements;
        if (m.ShapesMeasured < 12)
        {
            return false;
        }

        if (!double.IsFinite(m.EccentricityMedian) || !double.IsFinite(m.ElongationCoherence))
        {
            return false;
        }

        // The coherence test separates a trail, which points one way everywhere, from stars that are merely elongated.
        return m.EccentricityMedian > options.MaximumEccentricity && m.ElongationCoherence >= 0.6;
    }

    /// <summary>
    /// The camera's multipliers, normalised so that the red and blue channels are
    /// relative to green, which is not moved at all.
    /// </summary>
    internal static double[] WhiteBalanceFactors(IReadOnlyList<float> cameraMultipliers)
    {
        // red, green, blue.
        double[] neutral = { 1, 1, 1 };
        if (cameraMultipliers.Count < 3)
        {
            return neutral;
        }

        double red = cameraMultipliers[0];
        double green = cameraMultipliers[1];
        double blue = cameraMultipliers[2];

        // A missing, non-finite or non-positive multiplier falls back to neutral, rather than to a
        // half-applied balance.
        if (!double.IsFinite(red) || !double.IsFinite(green) || !double.IsFinite(blue)
            || red <= 0 || green <= 0 || blue <= 0)
        {
            return neutral;
        }

        // Dividing by green keeps green at 1. For example, multipliers 2.0, 1.0, 1.5 give 2.0, 1,
        // 1.5, and 4, 2, 3 give the same result.
        return new[] { red / green, 1d, blue / green };
    }

    /// <summary>
    /// The factors the viewable colour is multiplied by.
    /// When the sky has been measured, the sky's own colour is the whole correction — it is what removes the colour of the light pollution, and keeping the camera's balance on top of it would only put the orange back.
    /// </summary>
    internal static double[] ColourBalance(IReadOnlyList<double> cameraBalance, SkyColourCorrection sky)
    {
        return sky.Measured
            ? new[] { sky.Factors[0], sky.Factors[1], sky.Factors[2] }
            : new[] { cameraBalance[0], cameraBalance[1], cameraBalance[2] };
    }

    /// <summary>
    /// Writes the requested formats. FITS carries the stacked numbers raw and unbalanced,
    /// with the camera's multipliers recorded as keywords that say they are not applied;
    /// TIFF is the viewable 16-bit rendering with the balance, the gradient, the
    /// vignetting and the colour boost applied.
    /// </summary>
    private List<string> WriteOutputs(
        string folder,
        string name,
        string sessionKey,
        FloatPlane[] planes,
        FloatPlane[] viewable,
        int channels,
        AstroIntegrationOptions options,
        IReadOnlyList<double> balance,
        Tiff16Scale scale,
        IReadOnlyList<PlaneTilt> tilts,
        RadialGain gain,
        SkySupport support,
        ChromaBoost boost,
        CancellationToken ct)
    {
        string stacked = Path.Combine(folder, "Stacked");
        Directory.CreateDirectory(stacked);
        string stem = SafeName(name);
        var outputs = new List<string>();

        if (options.Formats.HasFlag(AstroOutputFormats.Fits))
        {
            // The FITS file holds only planes[0]. STACKCNT records the number of channels, not the
            // number of frames.
            var keywords = new List<(string, string, string)>
            {
                ("OBJECT", sessionKey, "session"),
                ("STACKCNT", planes.Length.ToString(), "channels")
            };
            if (channels >= 3 && balance.Count >= 3)
            {
                keywords.Add(("WBRED", balance[0].ToString("0.#####", CultureInfo.InvariantCulture), "camera red multiplier, NOT applied here"));
                keywords.Add(("WBGREEN", balance[1].ToString("0.#####", CultureInfo.InvariantCulture), "camera green multiplier, NOT applied here"));
                keywords.Add(("WBBLUE", balance[2].ToString("0.#####", CultureInfo.InvariantCulture), "camera blue multiplier, NOT applied here"));
            }

            string fits = WriteAtomically(
                Path.Combine(stacked, stem + ".fits"),
                stream => FitsWriter.Write(stream, planes[0], keywords, new[] { "SytaRio Astro " + Version() }, ct));
            outputs.Add(Path.GetRelativePath(folder, fits));
        }

        if (options.Formats.HasFlag(AstroOutputFormats.Tiff))
        {
            string tiff = WriteAtomically(
                Path.Combine(stacked, stem + ".tif"),
                stream =>
                {
                    // Colour output needs at least three channels. In that case, tilts has
                    // channelCount entries, so indices 0..2 exist.
                    if (channels >= 3)
                    {
                        Tiff16Writer.WriteRgb(
                            stream, viewable[0], viewable[1], viewable[2],
                            scale.WithFactor(balance[0]), scale.WithFactor(balance[1]), scale.WithFactor(balance[2]),
                            tilts[0], tilts[1], tilts[2], gain, support, boost, sessionKey, ct);
                        return;
                    }

                    Tiff16Writer.WriteGrayscale(stream, viewable[0], scale, sessionKey, ct);
                });
            outputs.Add(Path.GetRelativePath(folder, tiff));
        }

        return outputs;
    }

    /// <summary>
    /// The time left, from the strips done so far plus a twentieth of the whole as a
    /// margin; none until four strips are done.
    /// </summary>
    private static TimeSpan? RemainingFromStrips(TimeSpan elapsed, int done, int total)
    {
        // No estimate is given until four strips are done, which keeps the earliest noisy rates
        // out. No estimate is given once all strips are finished.
        if (done < 4 || done >= total || elapsed <= TimeSpan.Zero)
        {
            return null;
        }

        double perStrip = elapsed.TotalSeconds / done;
        double remaining = perStrip * (total - done);
        // The margin is a twentieth of the projected total time. For example, at 2 s per strip
        // over 40 strips it adds 4 s.
        double margin = perStrip * total / 20;
        return TimeSpan.FromSeconds(remaining + margin);
    }

    /// <summary>
    /// The colour boost, gated by the sky: nothing at the sky level, rising to full
    /// strength a noise-scaled knee above it, so the grain of the sky is not coloured.
    /// </summary>
    private ChromaBoost BoostFor(
        AstroIntegrationOptions options,
        int channels,
        Tiff16Scale scale,
        IReadOnlyList<double> balance,
        IReadOnlyList<PlaneTilt> tilts,
        double skyLevel,
        double skyNoise)
    {
        if (options.ColourBoost <= 0 || channels < 3)
        {
            return ChromaBoost.None;
        }

        // ColourBoost is a percentage clamped to 0..300, so the saturation lies between 1 and 4.
        double saturation = 1 + Math.Clamp(options.ColourBoost, 0, 300) / 100.0;

        // The knee is measured on the green channel's scale.
        Tiff16Scale greenScale = scale.WithFactor(balance[1]);
        if (tilts[1].Measured)
        {
            // Where the gradient was fitted, its pedestal is the sky level.
            skyLevel = tilts[1].Pedestal;
        }

        if (skyNoise > 0)
        {
            ChromaBoost boost = ChromaBoost.From(
                saturation,
                greenScale.Map(skyLevel),
                skyNoise * greenScale.Scale,
                65535);

            _logger.LogInformation(
                "[ASTRO-STACK] The colour is boosted by {Boost} %, from nothing at the sky to full strength {Knee:0} levels above it.",
                options.ColourBoost, boost.Knee);
            return boost;
        }

        // Without a measured sky noise, the boost starts at the black point.
        _logger.LogInformation(
            "[ASTRO-STACK] The colour is boosted by {Boost} %, from the black point - the sky could not be measured, so the background grain is boosted with everything else.", options.ColourBoost);
        // 163.8375 is a quarter of a percent of 65535, used as a fixed knee when there is no
        // measured noise.
        return ChromaBoost.From(saturation, 0, 163.8375, 65535);
    }

    /// <summary>
    /// The black and white points of the viewable files, pooled over every channel after
    /// each is multiplied by its balance factor. The stored pixels are not changed.
    /// </summary>
    private static Tiff16Scale ScaleFor(FloatPlane[] channels, int channelCount, IReadOnlyList<double> balance)
    {
        // Pooled over EVERY channel, so that channel i always gets the same transfer curve. If the scale were pooled only over channel 0, a channel whose bright side extends past channel 0's white point would clip at 65535 and the camera's white balance would no longer describe the colour of the stars.
        var sample = new List<float>(1 << 16);
        // The stride takes about 200,000 samples per channel. A 24-million-pixel plane uses a
        // stride of 120.
        int stride = Math.Max(1, channels[0].Data.Length / 200_000);
        for (int c = 0; c < Math.Min(channelCount, channels.Length); c++)
        {
            double factor = c < balance.Count && balance[c] > 0 ? balance[c] : 1.0;
            float[] data = channels[c].Data;
            for (int i = 0; i < data.Length; i += stride)
            {
                if (float.IsFinite(data[i]))
                {
                    sample.Add((float)(data[i] * factor));
                }
            }
        }

        // With fewer than 16 finite samples, the percentiles are not meaningful, and the identity
        // scale is used.
        if (sample.Count < 16)
        {
            return Tiff16Scale.Identity;
        }

        sample.Sort();
        // The black point is the 0.1st percentile and the white point is the 99.95th. Both are
        // taken from the pooled, balanced sample.
        float black = sample[(int)(sample.Count * 0.001)];  // Below the background and its noise.
        float white = sample[Math.Min(sample.Count - 1, (int)(sample.Count * 0.9995))]; // Below hot pixels.

        return Tiff16Scale.ForRange(black, white);
    }

    /// <summary>
    /// A small PNG of the viewable image, for cards and quick views.
    /// </summary>
    private string WritePreview(
        string folder,
        string name,
        FloatPlane[] channels,
        int channelCount,
        IReadOnlyList<double> balance,
        Tiff16Scale scale,
        IReadOnlyList<PlaneTilt> tilts,
        RadialGain gain,
        SkySupport support,
        ChromaBoost boost,
        CancellationToken ct)
    {
        try
        {
            FloatPlane stack = channels[0];
            // The preview step is the long side divided by 1600, rounded up. A 6000-pixel side
            // gives a step of 4 and a width of 1500.
            int step = Math.Max((int)Math.Ceiling(Math.Max(stack.Width, stack.Height) / PreviewMaximumSide), 1);
            int width = Math.Max(1, stack.Width / step);
            int height = Math.Max(1, stack.Height / step);

            // The data keeps the balance in the units the camera recorded; the viewable files have it applied, so the preview is balanced by the same per-channel scale.
            Tiff16Scale[] scales = channelCount >= 3
                ? new[] { scale.WithFactor(balance[0]), scale.WithFactor(balance[1]), scale.WithFactor(balance[2]) }
                : new[] { scale, scale, scale };

            using var image = new RasterImage<Rgb24>(width, height);
            for (int y = 0; y < height; y++)
            {
                ct.ThrowIfCancellationRequested();
                for (int x = 0; x < width; x++)
                {
                    int sourceX = Math.Min(stack.Width - 1, x * step);
                    int sourceY = Math.Min(stack.Height - 1, y * step);
                    double correction = gain.At(sourceX, sourceY);
                    double weight = support.At(sourceX, sourceY);

                    // The preview uses the same order as the TIFF: the vignette gain is applied
                    // first, then the sky-weighted tilt is subtracted, then the channel's scale is
                    // applied.
                    double r = scales[0].Map(channels[0][sourceX, sourceY] * correction - tilts[0].At(sourceX, sourceY) * weight);
                    double g = channelCount > 1 ? scales[1].Map(channels[1][sourceX, sourceY] * correction - tilts[1].At(sourceX, sourceY) * weight) : r;
                    double b = channelCount > 2 ? scales[2].Map(channels[2][sourceX, sourceY] * correction - tilts[2].At(sourceX, sourceY) * weight) : r;
                    // The boost is applied only to finite RGB triples, so a NaN pixel is never
                    // mixed into its neighbours' colour.
                    if (channelCount >= 3 && double.IsFinite(r) && double.IsFinite(g) && double.IsFinite(b))
                    {
                        boost.Apply(ref r, ref g, ref b);
                    }

                    // The 16-bit levels are shifted right by 8 to give 8-bit preview values.
                    image[x, y] = new Rgb24(
                        (byte)(Tiff16Scale.Round(r) >> 8),
                        (byte)(Tiff16Scale.Round(g) >> 8),
                        (byte)(Tiff16Scale.Round(b) >> 8));
                }
            }

            string stacked = Path.Combine(folder, "Stacked");
            Directory.CreateDirectory(stacked);
            string path = UniquePath(Path.Combine(stacked, $"{SafeName(name)}.preview.png"));
            image.Save(path);
            return Path.GetRelativePath(folder, path);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "[ASTRO-STACK] The preview could not be written.");
            return string.Empty;
        }
    }

    /// <summary>The long side of the preview, in pixels.</summary>
    private const double PreviewMaximumSide = 1600;

    /// <summary>
    /// A 16-bit image of how many samples were rejected at each pixel.
    /// </summary>
    private string WriteRejectionMap(string folder, string name, StackResult stack, int width, int height, CancellationToken ct)
    {
        var plane = FloatPlane.Allocate(width, height);
        for (int y = 0; y < height; y++)
        {
            Span<float> row = plane.Row(y);
            for (int x = 0; x < width; x++)
            {
                // The map covers the first channel's rejections only, one count per pixel.
                row[x] = stack.Rejected![(y * width) + x];
            }
        }

        string stacked = Path.Combine(folder, "Stacked");
        Directory.CreateDirectory(stacked);
        string path = WriteAtomically(
            Path.Combine(stacked, SafeName(name) + ".rejected.tif"),
            stream => Tiff16Writer.WriteGrayscale(stream, plane, Tiff16Scale.Identity, "Rejected sample count per pixel. One unit is one frame.", ct));

        return Path.GetRelativePath(folder, path);
    }

    /// <summary>
    /// The JSON sidecar next to the native stack. It is a copy of the database record,
    /// not the record: a catalogue that has been deleted still leaves a readable account.
    /// </summary>
    private void WriteSidecar(string folder, IReadOnlyList<string> outputs, AstroIntegrationRecord record)
    {
        // With no outputs there is nothing to sit beside, so no sidecar is written.
        if (outputs.Count == 0)
        {
            return;
        }

        // The sidecar sits next to the first output, which is the FITS file when FITS is written
        // and the TIFF otherwise.
        string path = Path.Combine(folder, outputs[0]) + ".astro-integration.json";
        try
        {
            File.WriteAllText(path, JsonSerializer.Serialize(record, AstroIntegrationRepository.JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "[ASTRO-STACK] The sidecar at {Path} could not be written.", path);
        }
    }

    /// <summary>
    /// Writes to a temporary name first and moves it into place, so a half-written file
    /// never carries the final name.
    /// </summary>
    /// <returns>The path the file ended at.</returns>
    private static string WriteAtomically(string path, Action<Stream> write)
    {
        // The destination is made unique before the temporary name is derived from it. The
        // temporary name is therefore unique too, as long as no stray ".partial" file is left
        // behind; a leftover one is overwritten by FileMode.Create.
        string destination = UniquePath(path);
        string temporary = destination + ".partial";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.SequentialScan))
        {
            write(stream);
        }
        // The move happens only after the stream has been closed. If the write throws, the
        // ".partial" file is left behind and the final name is never created.
        File.Move(temporary, destination);
        return destination;
    }

    /// <summary>
    /// The path that does not already exist, adding "(2)", "(3)" and so on. Rerunning is
    /// therefore additive rather than destructive, and an external viewer that has the
    /// previous file open does not block the new one.
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path))
        {
            return path;
        }

        string directory = Path.GetDirectoryName(path) ?? string.Empty;
        string stem = Path.GetFileNameWithoutExtension(path);
        string extension = Path.GetExtension(path);
        for (int n = 2; n < 1000; n++)
        {
            string candidate = Path.Combine(directory, $"{stem} ({n}){extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }

        // After 998 numbered names are taken, the name falls back to a UTC timestamp; two runs
        // within the same second could still produce the same name.
        return Path.Combine(directory, $"{stem} ({DateTime.UtcNow:yyyyMMddHHmmss}){extension}");
    }

    private static string Version()
    {
        string? informational = typeof(AstroIntegrationService).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .Cast<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?
            .InformationalVersion;

        return informational ?? typeof(AstroIntegrationService).Assembly.GetName().Version?.ToString() ?? "unknown";
    }

    /// <summary>
    /// Output names come from the session's display name, which is user-chosen text; it
    /// is reduced to a safe file name rather than rejected.
    /// </summary>
    private static string SafeName(string value)
    {
        // A session key is "date · target · filter", so the bullets and the spaces
        // around them go, leaving date_target_filter rather than date_·_target_·_filter.
        string text = value.Replace(" · ", " ", StringComparison.Ordinal);

        char[] cleaned = text.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray();
        text = new string(cleaned).Trim().Replace(' ', '_');
        // Replacements and spaces can leave runs of underscores, and these are collapsed to single
        // ones.
        while (text.Contains("__", StringComparison.Ordinal))
        {
            text = text.Replace("__", "_", StringComparison.Ordinal);
        }

        // An empty result becomes "stack", and names are cut to 80 characters.
        return text.Length == 0
            ? "stack"
            : (text.Length > 80 ? text[..80] : text);
    }

    private static string NormalizeFolder(string catalogFolderPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogFolderPath);
        string folder = FolderPaths.Full(catalogFolderPath);
        if (!Directory.Exists(folder))
        {
            throw new DirectoryNotFoundException(folder);
        }

        return folder;
    }

    private sealed class Candidate
    {
        public Candidate(AstroIntegrationFrame record, FrameContribution frame)
        {
            Record = record;
            Frame = frame;
        }

        /// <summary>
        /// Record and Frame are replaced as frames are excluded or weighted. Both are copies, so
        /// the list built in Choose is updated in place.
        /// </summary>
        public AstroIntegrationFrame Record { get; set; }

        public FrameContribution Frame { get; set; }
    }
}
