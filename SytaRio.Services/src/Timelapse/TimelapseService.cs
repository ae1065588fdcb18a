/*
 * Checks once per resolved ffmpeg path that the binary can read raw frames from a pipe, write MP4
 * and open one of its video encoders, then turns a list of image files into a validated series and
 * encodes that series to video. During an encode a background task decodes, orients and resizes
 * each frame into a pooled buffer and passes it through a two-slot channel, while the caller's
 * task writes each buffer to ffmpeg's standard input and returns it to the pool. ffmpeg writes to
 * a uniquely named .partial file next to the target, which is renamed to a free name only after a
 * zero exit code. On failure the child is killed, its stderr reader is observed and the partial
 * file is deleted. The cached capability and its path are shared state guarded by a one-slot
 * semaphore, and EncodeAsync fetches the capability itself, so callers need no earlier call.
 */
namespace SytaRio.Services.Timelapse;

using System.Buffers;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Channels;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.Imaging.PixelFormats;
using SytaRio.Services.Imaging.Processing;
using Microsoft.Extensions.Logging;

/// <summary>
/// ffmpeg-backed timelapse encoding.
///
/// Every frame is decoded, oriented, scaled to the target size, converted to
/// 8-bit RGB and streamed to ffmpeg over its standard input.
/// </summary>
public sealed class TimelapseService : ITimelapseService
{
    /// <summary>
    /// Decoded frames that may wait for ffmpeg's stdin at once.
    /// </summary>
    private const int FrameQueueDepth = 2;

    /// <summary>
    /// Passed as the quality argument when a RAW file's embedded preview is decoded in LoadAsync.
    /// </summary>
    private const int RawPreviewQuality = 95;

    /// <summary>
    /// The feed's wrapped exception message starts with this text, and EncodeAsync's catch filter
    /// matches that prefix ordinally; if the two drift apart, a closed-stdin failure falls to the
    /// generic catch and its message no longer carries ffmpeg's stderr.
    /// </summary>
    private const string StdinClosedMessage = "ffmpeg stopped accepting frames";

    private readonly IChildProcessSupervisor _childProcessSupervisor;
    private readonly IMediaToolResolver _toolResolver;
    private readonly ILogger<TimelapseService> _logger;

    /// <summary>
    /// Read and written only while _capabilityGate is held; stays null until a probe returns an
    /// answer marked meaningful.
    /// </summary>
    private TimelapseEncoderCapability? _capability;
    private string? _capabilityPath; // which ffmpeg the cached capability was probed against

    // Bounds every listing and every encoder probe, so an ffmpeg that does not
    // answer cannot hang the caller.
    internal TimeSpan ListingTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Registration options used for the four listing runs and for each encoder probe.
    /// </summary>
    private static readonly ChildProcessRegistrationOptions ListingProcessOptions = new()
    {
        DisplayName = "ffmpeg capability listing",
        IoProfile = ChildProcessIoProfile.Captured,
    };

    /// <summary>
    /// Used only for the real encode, whose stdin stays open for the whole frame stream.
    /// </summary>
    private static readonly ChildProcessRegistrationOptions EncodeProcessOptions = new()
    {
        DisplayName = "ffmpeg timelapse encoding",
        IoProfile = ChildProcessIoProfile.CapturedWithBidirectionalStdin,
    };

    /// <summary>
    /// Opened means exit code zero, Refused means ffmpeg ran and exited non-zero, and NoAnswer
    /// means it did not start, threw, or ran past ListingTimeout; ProbeCapabilityAsync moves on to
    /// the next candidate on anything but Opened.
    /// </summary>
    internal enum EncoderProbe { Opened, Refused, NoAnswer }

    /// <summary>
    /// Initial and maximum count of one, so concurrent callers probe one at a time, and a caller
    /// that waited finds the cache filled by the one before it.
    /// </summary>
    private readonly SemaphoreSlim _capabilityGate = new(1, 1);

    public TimelapseService(
        IChildProcessSupervisor childProcessSupervisor,
        IMediaToolResolver toolResolver,
        ILogger<TimelapseService> logger)
    {
        _childProcessSupervisor = childProcessSupervisor;
        _toolResolver = toolResolver;
        _logger = logger;
    }

    /// <summary>
    /// The path is resolved before the gate is entered, so a missing ffmpeg returns at once without
    /// waiting on or touching the cache; that answer is not cached and a later call can find
    /// ffmpeg.
    /// </summary>
    public async Task<TimelapseEncoderCapability> GetEncoderCapabilityAsync(
        CancellationToken ct = default)
    {
        var ffmpegPath = _toolResolver.ResolveFfmpegPath();
        if (ffmpegPath is null)
        {
            return TimelapseEncoderCapability.Unavailable("ffmpeg was not found");
        }

        // A cancellation during this wait throws before the try, so Release is never called for a
        // gate that was not entered.
        await _capabilityGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // One probe of ffmpeg per path, per process.
            if (_capability is not null && string.Equals(_capabilityPath, ffmpegPath, StringComparison.Ordinal))
            {
                // A hit needs both a cached answer and an ordinal match on the path; a different
                // resolved path forces a fresh probe, and a meaningful result from it replaces the
                // cache.
                return _capability;
            }
            // meaningful is false only when a listing went unanswered or no candidate encoder
            // opened; caching either would pin a passing failure until the path changed.
            var (capability, meaningful) = await ProbeCapabilityAsync(ffmpegPath, ct).ConfigureAwait(false);

            // Only an answer worth keeping is cached; one that asks to try again is not.
            if (meaningful)
            {
                _capability = capability;
                _capabilityPath = ffmpegPath;
            }

            // Logged only after a fresh probe; a cache hit returns above without logging.
            _logger.LogInformation(
                "Timelapse encoder capability: available={Available} encoder={Encoder} deflicker={Deflicker} ffmpeg={Path} reason={Reason}",
                capability.Available, capability.Encoder, capability.DeflickerAvailable, ffmpegPath, capability.Reason);
            return capability;
        }
        finally
        {
            _capabilityGate.Release();
        }
    }

    /// <summary>
    /// Runs four listings one after another, then checks requirements in a fixed order: rawvideo
    /// demuxer, mp4 muxer, at least one candidate encoder, and the first candidate that actually
    /// opens. A missing feature is a fact about the binary and is cached; silence or every encoder
    /// failing is reported as retryable.
    /// </summary>
    private async Task<(TimelapseEncoderCapability Capability, bool Meaningful)> ProbeCapabilityAsync(
        string ffmpegPath, CancellationToken ct)
    {
        // Indexes follow names below, 0 encoders, 1 muxers, 2 demuxers, 3 filters, and the parsing
        // lines rely on that order.
        var listings = new string?[4];
        string[] names = ["-encoders", "-muxers", "-demuxers", "-filters"];
        for (var i = 0; i < names.Length; i++)
        {
            // Sequential, so with the default ListingTimeout of 15 seconds an unresponsive ffmpeg
            // can take about 60 seconds before the probe gives up.
            listings[i] = await RunListingAsync(ffmpegPath, names[i], ct).ConfigureAwait(false);
        }

        // One null, from a failed start, a non-zero exit or a timeout, makes the whole probe
        // unanswered rather than judging from partial listings.
        if (listings.Any(l => l is null))
        {
            return (TimelapseEncoderCapability.Unavailable(
                "ffmpeg did not answer when asked what it can do; try again", ffmpegPath), Meaningful: false);
        }

        // The null-forgiving operators rest on the Any check above.
        var encoders = FfmpegEncoderCatalog.ParseNames(listings[0]!);
        var muxers = FfmpegEncoderCatalog.ParseNames(listings[1]!);
        var demuxers = FfmpegEncoderCatalog.ParseNames(listings[2]!);
        var filters = FfmpegEncoderCatalog.ParseNames(listings[3]!);

        // Without the rawvideo demuxer ffmpeg cannot read the frame stream the encode writes to
        // its stdin.
        if (!demuxers.Contains("rawvideo"))
        {
            return (TimelapseEncoderCapability.Unavailable(
                "this ffmpeg cannot read raw frames from a pipe", ffmpegPath), Meaningful: true);
        }

        if (!muxers.Contains("mp4"))
        {
            return (TimelapseEncoderCapability.Unavailable(
                "this ffmpeg cannot write MP4 files", ffmpegPath), Meaningful: true);
        }

        // The catalog builds the candidate list from the listed encoders and the host OS; the loop
        // below keeps that order and stops at the first that opens.
        var candidates = FfmpegEncoderCatalog.Candidates(
            encoders, OperatingSystem.IsWindows(), OperatingSystem.IsMacOS());
        if (candidates.Count == 0)
        {
            return (TimelapseEncoderCapability.Unavailable(
                "this ffmpeg has no H.264 or MPEG-4 video encoder", ffmpegPath), Meaningful: true);
        }

        foreach (var candidate in candidates)
        {
            // Each probe starts ffmpeg and can take up to ListingTimeout.
            var outcome = await EncoderOpensAsync(ffmpegPath, candidate, ct).ConfigureAwait(false);
            if (outcome == EncoderProbe.Opened)
            {
                // Deflicker availability comes only from the filter listing; it is not tried out.
                return (new TimelapseEncoderCapability(
                    Available: true,
                    FfmpegPath: ffmpegPath,
                    Encoder: candidate,
                    DeflickerAvailable: filters.Contains("deflicker"),
                    Reason: null), Meaningful: true);
            }

            _logger.LogInformation(
                "Timelapse encoder {Encoder} is listed but did not open ({Outcome}); trying the next one",
                candidate, outcome);
        }

        // Not cached: every candidate either refused or did not answer, and the message asks for a
        // retry, which a cached answer would block.
        return (TimelapseEncoderCapability.Unavailable(
            "none of this ffmpeg's video encoders would open on this machine; try again",
            ffmpegPath), Meaningful: false);
    }

    /// <summary>
    /// Opens the encoder on a tiny scratch file and feeds it two blank 64x64
    /// frames. An exit code of zero proves the encoder works on this machine.
    /// </summary>
    private async Task<EncoderProbe> EncoderOpensAsync(
        string ffmpegPath, string encoder, CancellationToken ct)
    {
        // A fresh GUID per call gives each probe its own scratch file; the finally deletes it on
        // every path.
        var scratch = Path.Combine(
            Path.GetTempPath(), "sytario-encoder-probe-" + Guid.NewGuid().ToString("N") + ".mp4");
        // Stdin is redirected so blank frames can be written; stdout is not redirected, and stderr
        // is drained below.
        using var process = new Process { StartInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardError = true,
        } };
        // Uses the same argument builder as the real encode, at 64x64, 25 fps, 1,000,000 bit/s, no
        // deflicker and a frame count of two, so the probe opens the encoder the way an encode
        // would.
        foreach (var argument in FfmpegTimelapseArguments.Build(
                     encoder, 64, 64, 25, 1000000, deflicker: false, scratch, frameCount: 2))
        {
            process.StartInfo.ArgumentList.Add(argument);
        }

        // Linked to ct so both the caller and the deadline cancel the waits; the catch filters
        // below tell them apart by checking ct.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Held past the finally so an overrunning kill can be observed below.
        Task<string>? stderr = null;
        try
        {
            // Set inside the try so one deadline covers the start, both writes, the exit and the
            // stderr read together.
            deadline.CancelAfter(ListingTimeout);
            if (!process.Start())
            {
                // ffmpeg did not start; say nothing about the encoder.
                return EncoderProbe.NoAnswer;
            }

            _childProcessSupervisor.Register(process, ListingProcessOptions);
            // Started before any frame is written, so stderr output cannot fill its pipe and stall
            // ffmpeg while it is still reading input.
            stderr = process.StandardError.ReadToEndAsync(deadline.Token);
            try
            {
                // Two blank frames go in, then the pipe closes.
                var frame = new byte[64 * 64 * 3];
                // 64 * 64 * 3 = 12,288 zeroed bytes, one 8-bit RGB frame; two writes match
                // frameCount: 2.
                await process.StandardInput.BaseStream.WriteAsync(frame, deadline.Token).ConfigureAwait(false);
                await process.StandardInput.BaseStream.WriteAsync(frame, deadline.Token).ConfigureAwait(false);
                // Closing stdin tells ffmpeg the input has ended so it can finish the file and
                // exit.
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // ffmpeg gave up mid-sentence; the exit code below decides how.
            }

            // If the deadline fires here, an OperationCanceledException arrives while ct is not
            // cancelled, so it reaches the general catch and the result is NoAnswer.
            await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            // Awaited only to drain and observe the reader; its text is not used.
            await stderr.ConfigureAwait(false);

            // Only the exit code decides; the stderr text is never inspected.
            return process.ExitCode == 0 ? EncoderProbe.Opened : EncoderProbe.Refused;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation stops the child and observes its reader, then propagates instead
            // of reporting an outcome.
            await KillAndReapAsync(process).ConfigureAwait(false);
            await ObserveAsync(stderr).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // Covers the deadline firing and any other failure; the process is stopped before the
            // finally deletes the scratch file.
            await KillAndReapAsync(process).ConfigureAwait(false);
            await ObserveAsync(stderr).ConfigureAwait(false);
            _logger.LogInformation(
                ex, "Timelapse encoder probe for {Encoder} did not answer", encoder);
            // A probe that fell over is not proof the encoder is absent.
            return EncoderProbe.NoAnswer;
        }
        finally
        {
            // Also runs on the early NoAnswer return when Start reports false.
            TryDelete(scratch);
        }
    }

    /// <summary>
    /// Waits up to ten seconds for an output reader whose process was stopped.
    /// A reader still running after that gets a continuation that observes its
    /// exception, so it is never left unobserved.
    /// </summary>
    private async Task ObserveAsync(Task? reader)
    {
        // Null when the failure came before the reader was started.
        if (reader is null)
        {
            return;
        }

        try
        {
            // A reader that ends cancelled or faulted is absorbed by the last catch; only one
            // still running after ten seconds reaches the timeout branch.
            await reader.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning(
                "An ffmpeg output reader was still running ten seconds after its process was stopped");
            // The continuation options skip a reader that succeeds or is cancelled, so the
            // continuation runs only on a fault, synchronously on the default scheduler; its
            // result is discarded.
            _ = reader.ContinueWith(
                finished => finished.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
        catch (Exception)
        {
            // The reader observed the same cancellation as the process unwind.
        }
    }

    /// <summary>
    /// Returns the listing's stdout, or null when ffmpeg does not start, exits non-zero, fails or
    /// times out; it throws only when ct itself is cancelled.
    /// </summary>
    private async Task<string?> RunListingAsync(
        string ffmpegPath, string listing, CancellationToken ct)
    {
        using var process = new Process { StartInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        } };
        // -hide_banner suppresses ffmpeg's startup banner; the listing flag is the only other
        // argument.
        process.StartInfo.ArgumentList.Add("-hide_banner");
        process.StartInfo.ArgumentList.Add(listing);

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Held past the finally so an overrunning kill can be observed below.
        Task<string>? reading = null;
        try
        {
            deadline.CancelAfter(ListingTimeout);
            if (!process.Start())
            {
                return null;
            }

            _childProcessSupervisor.Register(process, ListingProcessOptions);
            // Read before waiting for exit, so a listing larger than the pipe buffer cannot keep
            // ffmpeg from exiting.
            reading = process.StandardOutput.ReadToEndAsync(deadline.Token);
            await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            var output = await reading.ConfigureAwait(false);
            // A non-zero exit discards what was printed, so a partial listing is never parsed.
            return process.ExitCode == 0 ? output : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            await KillAndReapAsync(process).ConfigureAwait(false);
            await ObserveAsync(reading).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // An ffmpeg that neither answered nor exited within the listing's
            // deadline is stopped, and the listing counts as unanswered.
            await KillAndReapAsync(process).ConfigureAwait(false);
            await ObserveAsync(reading).ConfigureAwait(false);
            // Logged at information level because ProbeCapabilityAsync treats the null as
            // retryable.
            _logger.LogInformation(ex, "ffmpeg {Listing} listing did not answer", listing);
            return null;
        }
    }

    /// <summary>
    /// Kills the whole process tree and waits up to ten seconds for the exit; both catches absorb
    /// every exception, so the callers' cleanup and rethrow still run.
    /// </summary>
    private async Task KillAndReapAsync(Process process)
    {
        try
        {
            // HasExited also throws InvalidOperationException for a Process that never started,
            // which the first catch absorbs.
            if (process.HasExited)
            {
                return;
            }

            process.Kill(entireProcessTree: true);
            using var grace = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // If the grace period runs out, an OperationCanceledException lands in the general
            // catch and is logged as a process that did not exit.
            await process.WaitForExitAsync(grace.Token).ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
            // Exited between the check and the kill
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ffmpeg did not exit after being killed");
        }
    }

    /// <summary>
    /// Probes each path in order, one at a time, and hands the descriptors to the validator;
    /// EncodeAsync refuses a series whose CanEncode is false.
    /// </summary>
    public async Task<TimelapseSeries> AnalyzeSeriesAsync(
        IReadOnlyList<string> filePaths,
        IProgress<TimelapseProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filePaths);

        var descriptors = new List<TimelapseFrameDescriptor>(filePaths.Count);
        for (var i = 0; i < filePaths.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var path = filePaths[i];
            // The count reported is i, taken before file i is probed, so the first report for
            // three files is 0 of 3 with the first file's name.
            progress?.Report(new TimelapseProgress(TimelapsePhase.Analyzing, i, filePaths.Count,
                Path.GetFileName(path)));
            // Sequential probing keeps descriptor order equal to input order.
            descriptors.Add(await TimelapseFrameProbe.ProbeAsync(path, ct).ConfigureAwait(false));
        }

        // The closing report has count equal to total and no file name; for an empty list it is
        // the only report, 0 of 0.
        progress?.Report(new TimelapseProgress(TimelapsePhase.Analyzing, filePaths.Count, filePaths.Count, null));
        return TimelapseSeriesValidator.Build(descriptors);
    }

    /// <summary>
    /// Order matters: validate, take access to the output path, get the capability, build
    /// arguments, start ffmpeg, feed frames, wait for exit, then rename the partial file into
    /// place.
    /// </summary>
    public async Task<TimelapseResult> EncodeAsync(
        TimelapseSeries series,
        TimelapseOptions options,
        string outputPath,
        IProgress<TimelapseProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        // Checked before any file access or ffmpeg probe happens.
        if (!series.CanEncode)
        {
            throw new InvalidOperationException("The series has unresolved issues and cannot be encoded.");
        }

        // Held until the method returns; await using releases it on every exit path.
        await using var outputAccess = await CatalogWorkAccess.AcquireFilesAsync([outputPath], ct).ConfigureAwait(false);

        var capability = await GetEncoderCapabilityAsync(ct).ConfigureAwait(false);
        // Checking FfmpegPath and Encoder here lets the code below use them without further null
        // checks.
        if (!capability.Available || capability.FfmpegPath is null || capability.Encoder is null)
        {
            throw new InvalidOperationException(capability.Reason ?? "No video encoder is available.");
        }

        // Unreadable frames are dropped here, so the frame count given to ffmpeg and reported in
        // progress counts only readable frames.
        var frames = series.Frames.Where(frame => frame.IsReadable).ToList();
        // Target size comes from the series dimensions, MaxLongSide and the chosen encoder; every
        // frame is later resized to exactly this.
        var (width, height) = FfmpegTimelapseArguments.ResolveTargetSize(
            series.Width, series.Height, options.MaxLongSide, capability.Encoder);
        var bitrate = FfmpegTimelapseArguments.ComputeBitrate(width, height, options.FramesPerSecond, options.Quality);

        // Applied only when requested and when the probed ffmpeg listed the filter; otherwise it
        // is turned off without an error.
        var deflicker = options.Deflicker && capability.DeflickerAvailable;
        // A bare file name gives an empty directory, so the partial file is created relative to
        // the current directory.
        var directory = Path.GetDirectoryName(outputPath) ?? string.Empty;
        // Example: an outputPath of clip.mp4 in some folder gives clip.<32 hex digits>.partial in
        // the same folder; ffmpeg writes only there, and the real name is claimed after success.
        var partialPath = Path.Combine(
            directory,
            Path.GetFileNameWithoutExtension(outputPath) + "." + Guid.NewGuid().ToString("N") + ".partial");
        var arguments = FfmpegTimelapseArguments.Build(
            capability.Encoder, width, height, options.FramesPerSecond, bitrate, deflicker,
            partialPath, frames.Count);

        _logger.LogInformation(
            "Timelapse encode: {Frames} frames -> {Width}x{Height} @ {Fps} fps, {Encoder}, {Bitrate} bit/s, deflicker={Deflicker}, output {Output}",
            frames.Count, width, height, options.FramesPerSecond, capability.Encoder, bitrate, deflicker, outputPath);

        // Stdin carries the frames and stderr is captured for failure messages; stdout is left
        // alone.
        using var process = new Process { StartInfo = new ProcessStartInfo
        {
            FileName = capability.FfmpegPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = false,
            RedirectStandardError = true,
        } };
        foreach (var argument in arguments)
        {
            process.StartInfo.ArgumentList.Add(argument);
        }

        if (!process.Start())
        {
            throw new InvalidOperationException("ffmpeg could not be started.");
        }
        // Registered straight after start, before any frame is written.
        _childProcessSupervisor.Register(process, EncodeProcessOptions);

        // Started before feeding so stderr cannot fill its pipe while ffmpeg still reads frames;
        // it takes no token, so every later wait on it comes after exit or is bounded by a grace
        // period.
        var stderrTask = process.StandardError.ReadToEndAsync();

        try
        {
            // Returns once every frame is written and stdin is closed.
            await FeedFramesAsync(process, frames, width, height, progress, ct).ConfigureAwait(false);
            progress?.Report(new TimelapseProgress(TimelapsePhase.Finalizing, frames.Count, frames.Count, null));
            // Only ct bounds this wait; there is no deadline of its own.
            await process.WaitForExitAsync(ct).ConfigureAwait(false);

            var stderr = await stderrTask.ConfigureAwait(false);
            // Checked before publishing, so a failed encode never renames the partial file.
            if (process.ExitCode != 0)
            {
                // Thrown inside the try, so the generic catch below observes stderr and deletes
                // the partial file.
                throw new InvalidOperationException(FormatFfmpegFailure(process.ExitCode, stderr));
            }

            string publishedPath;
            try
            {
                // Any failure other than cancellation is wrapped with the partial path, and the
                // matching catch below rethrows it without deleting anything.
                publishedPath = PublishUnderAFreeName(partialPath, outputPath);
            }
            catch (Exception publish) when (publish is not OperationCanceledException)
            {
                // A working video and a failed move - the directory briefly
                // unwritable, the volume full - are two different stories, and
                // reporting one as the other makes the user re-encode what was
                // already done.
                throw new TimelapsePublicationException(partialPath, publish);
            }

            // Read from the published name, which differs from outputPath when that name was
            // taken.
            var bytes = new FileInfo(publishedPath).Length;
            _logger.LogInformation("Timelapse written: {Output} ({Bytes} bytes)", publishedPath, bytes);
            // Returns publishedPath, not outputPath, so the caller learns the name actually used.
            return new TimelapseResult(publishedPath, frames.Count, width, height,
                options.FramesPerSecond, bytes, capability.Encoder);
        }
        catch (InvalidOperationException ex) when (
            // Only the feed's own report that ffmpeg closed its input.
            ex.Message.StartsWith(StdinClosedMessage, StringComparison.Ordinal))
        {
            // ffmpeg stopped accepting frames. Its stderr is what says why, and
            // a bounded wait for it is what keeps a wedged child from parking
            // the caller here forever.
            var stderr = string.Empty;
            try
            {
                // The exit and the stderr read share one five-second budget, however it splits
                // between them.
                using var grace = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await process.WaitForExitAsync(grace.Token).ConfigureAwait(false);
                // On timeout or any other error stderr stays empty and the message falls back to
                // the exit code alone.
                stderr = await stderrTask.WaitAsync(grace.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }

            // Kills ffmpeg if it was still running after the grace period and observes the reader
            // before the partial file is deleted.
            await KillAndReapAsync(process).ConfigureAwait(false);
            await ObserveAsync(stderrTask).ConfigureAwait(false);
            TryDelete(partialPath);
            // -1 reports an ffmpeg that had not exited; the inner exception keeps the wrapped
            // IOException.
            throw new InvalidOperationException(
                FormatFfmpegFailure(process.HasExited ? process.ExitCode : -1, stderr), ex);
        }
        catch (TimelapsePublicationException)
        {
            // The encode succeeded and the video still exists under its own name
            // in the directory; nothing here is partial to delete.
            throw;
        }
        catch
        {
            // Reached by cancellation, a decode failure passed through the channel, a non-zero
            // exit and anything else; after cleanup the same exception is rethrown unchanged.
            await KillAndReapAsync(process).ConfigureAwait(false);
            await ObserveAsync(stderrTask).ConfigureAwait(false);
            TryDelete(partialPath);
            throw;
        }
    }

    /// <summary>
    /// Moves the finished video to a free name next to its target, stepping on
    /// to the next free name when one is taken. Overwriting is refused.
    /// </summary>
    private static string PublishUnderAFreeName(string partialPath, string outputPath)
    {
        // Bounds the loop; after 32 taken names the video stays at the partial path, which the
        // IOException names.
        const int maximumAttempts = 32;
        var candidate = outputPath;
        for (var attempt = 0; attempt < maximumAttempts; attempt++)
        {
            // Directories count as taken too, so a folder with the target's name is never treated
            // as free.
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                // The catch filter retries only when the candidate now exists and the partial file
                // is still in place; any other IO failure, such as a full volume, propagates to
                // EncodeAsync.
                try
                {
                    // overwrite: false makes the move fail rather than replace a file that
                    // appeared after the check.
                    File.Move(partialPath, candidate, overwrite: false);
                    return candidate;
                }
                catch (IOException) when ((File.Exists(candidate) || Directory.Exists(candidate))
                                          && File.Exists(partialPath))
                {
                    // Someone reached the name between the check and the rename.
                    // Only that condition retries.
                }
            }

            // The name just tried counts as taken, whatever is there now.
            var occupied = candidate;
            // Each call starts again from outputPath; the predicate decides which names count as
            // taken, adding the last tried name, matched case-insensitively, to what exists on
            // disk.
            candidate = TimelapseOutputNaming.NextNonCollidingPath(
                outputPath,
                path => File.Exists(path) || Directory.Exists(path)
                        || string.Equals(path, occupied, StringComparison.OrdinalIgnoreCase));
        }

        throw new IOException(
            $"No free name was found next to '{outputPath}' after {maximumAttempts} attempts; the video is at '{partialPath}'.");
    }

    /// <summary>
    /// A producer task decodes frames into rented buffers and writes them to a bounded channel;
    /// this method reads them, writes each to ffmpeg's stdin and returns it to the pool. At most
    /// FrameQueueDepth decoded frames wait in the channel, plus one being decoded and one being
    /// written.
    /// </summary>
    private async Task FeedFramesAsync(
        Process process,
        IReadOnlyList<TimelapseFrameDescriptor> frames,
        int width,
        int height,
        IProgress<TimelapseProgress>? progress,
        CancellationToken ct)
    {
        // Example: 1920x1080 gives 2,073,600 pixels times 3, so 6,220,800 bytes per frame.
        var frameBytes = width * height * 3;
        // Capacity two with the default wait mode makes the producer's WriteAsync wait while the
        // channel is full, which bounds memory to a few frames.
        var channel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(FrameQueueDepth)
        {
            SingleReader = true,
            SingleWriter = true,
        });
        var pool = ArrayPool<byte>.Shared;
        // Loaders decode within a square box of this size, so either orientation fits before
        // resizing.
        var longSide = Math.Max(width, height);

        // feedCts lets the finally stop the producer when the consumer ends early, while still
        // reacting to the caller's ct.
        using var feedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var feedToken = feedCts.Token;

        // CancellationToken.None makes sure the task starts even if ct is already cancelled, so
        // its catch always completes the channel and the reader never waits forever.
        var producer = Task.Run(async () =>
        {
            try
            {
                foreach (var frame in frames)
                {
                    feedToken.ThrowIfCancellationRequested();

                    // Rent may return a longer array than asked for; only the first frameBytes
                    // bytes are filled and sent.
                    var buffer = pool.Rent(frameBytes);
                    try
                    {
                        await DecodeIntoAsync(frame, width, height, longSide, buffer, feedToken)
                            .ConfigureAwait(false);
                    }
                    catch
                    {
                        // Returned here because the buffer never reached the channel, which is
                        // where ownership passes to the reader.
                        pool.Return(buffer);
                        throw;
                    }

                    try
                    {
                        await channel.Writer.WriteAsync(buffer, feedToken).ConfigureAwait(false);
                    }
                    catch
                    {
                        pool.Return(buffer);
                        throw;
                    }
                }

                // Normal completion ends ReadAllAsync after the last buffer is read.
                channel.Writer.TryComplete();
            }
            catch (Exception ex)
            {
                // Completing with the exception makes the reader's enumeration throw it, so a
                // decode failure ends the feed and reaches EncodeAsync.
                channel.Writer.TryComplete(ex);
            }
        }, CancellationToken.None);

        var stdin = process.StandardInput.BaseStream;
        var written = 0;
        try
        {
            // Enumerates with ct rather than feedToken, so only caller cancellation stops the
            // consumer.
            await foreach (var buffer in channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // An IOException while ct is not cancelled means ffmpeg closed the pipe; it is
                // rewrapped with the StdinClosedMessage prefix EncodeAsync filters on.
                try
                {
                    // AsMemory(0, frameBytes) trims any extra length of the rented array.
                    await stdin.WriteAsync(buffer.AsMemory(0, frameBytes), ct).ConfigureAwait(false);
                }
                catch (IOException ex) when (!ct.IsCancellationRequested)
                {
                    // ffmpeg closed its input; the caller reads its stderr to say why.
                    throw new InvalidOperationException(StdinClosedMessage + ": " + ex.Message, ex);
                }
                finally
                {
                    // Returned in finally, so the buffer goes back whether the write succeeds or
                    // fails.
                    pool.Return(buffer);
                }

                // written counts frames sent, so index written - 1 is the frame just written; the
                // third report names frames[2].
                written++;
                progress?.Report(new TimelapseProgress(
                    TimelapsePhase.Encoding, written, frames.Count,
                    Path.GetFileName(frames[written - 1].FilePath)));
            }

            // Flushed before closing so buffered bytes reach ffmpeg before it sees the end of
            // input.
            await stdin.FlushAsync(ct).ConfigureAwait(false);
            process.StandardInput.Close();
        }
        finally
        {
            // Cancels the producer whether the feed finished, failed or was cancelled; after a
            // normal finish the producer has already completed.
            feedCts.Cancel();
            try
            {
                // Awaited so no producer buffer is in flight while leftovers are drained; its
                // exceptions already went through the channel, so they are swallowed here.
                await producer.ConfigureAwait(false);
            }
            catch
            {
            }

            // Buffers still queued after an early stop never reached the reader loop and are
            // returned to the pool here.
            while (channel.Reader.TryRead(out var leftover))
            {
                pool.Return(leftover);
            }
        }
    }

    /// <summary>
    /// Decodes one frame into <paramref name="buffer"/> as 8-bit RGB at the
    /// target size. A frame that is not RAW and names a colour conversion goes
    /// through the 16-bit path.
    /// </summary>
    internal static async Task DecodeIntoAsync(
        TimelapseFrameDescriptor frame, int width, int height, int longSide, byte[] buffer, CancellationToken ct)
    {
        // RAW frames always take the 8-bit path with the BT.709 converter; other frames without a
        // named conversion take the 8-bit path too, and ConverterFor decides their converter.
        if (!frame.IsRaw && frame.ColorConversion is not null)
        {
            await DecodeWideIntoAsync(frame, width, height, longSide, buffer, ct).ConfigureAwait(false);
            return;
        }

        using var image = await LoadAsync(frame, longSide, ct).ConfigureAwait(false);

        // Runs before AutoOrient so orientation stored only on the root frame is still applied.
        PromoteFrameMetadata(image);
        image.Mutate(x => x.AutoOrient());

        // Resizes whenever the oriented size differs from the target, including when AutoOrient
        // swapped width and height.
        if (image.Width != width || image.Height != height)
        {
            image.Mutate(x => x.Resize(new ResizeOptions
            {
                Size = new Size(width, height),
                Mode = ResizeMode.Crop,
                Sampler = KnownResamplers.Lanczos3,
            }));
        }

        // Fills exactly width * height * 3 bytes of the rented buffer, the length the feed writes.
        var span = buffer.AsSpan(0, width * height * 3);
        image.CopyPixelsTo(span);
        // The conversion runs in place on the copied 8-bit bytes; a null converter leaves them as
        // copied.
        ConverterFor(frame, image)?.ConvertInPlace(span);
    }

    /// <summary>
    /// Copies the root frame's EXIF, ICC and CICP profiles onto the image where
    /// the image has none, so orientation and colour conversion can find them.
    /// </summary>
    private static void PromoteFrameMetadata(Imaging.RasterImage image)
    {
        var rootFrame = image.Frames.RootFrame.Metadata;
        var metadata = image.Metadata;
        // ??= keeps any profile already at image level and only fills a missing one from the root
        // frame.
        metadata.ExifProfile ??= rootFrame.ExifProfile;
        metadata = image.Metadata;
        metadata.IccProfile ??= rootFrame.IccProfile;
        metadata = image.Metadata;
        metadata.CicpProfile ??= rootFrame.CicpProfile;
    }

    /// <summary>
    /// Decodes at 16 bits per channel so the colour conversion works on the
    /// full-depth pixels before they are reduced to 8 bits.
    /// </summary>
    private static async Task DecodeWideIntoAsync(
        TimelapseFrameDescriptor frame, int width, int height, int longSide, byte[] buffer, CancellationToken ct)
    {
        // longSide can exceed width/height - decode at the bigger extent so the
        // Resize below only ever downsamples.
        using var image = await RasterImage.LoadAsync<Rgb48>(new ImageDecodeOptions
        {
            // Metadata is kept: orientation and the ICC conversion below need it.
            SkipMetadata = false,
            DecodeSize = new Size(longSide, longSide),

            // These pixels are what downsamples into the video.
            Sampler = KnownResamplers.Lanczos3,

            // Only the first frame is needed.
            FrameLimit = 1,
        }, frame.FilePath, ct).ConfigureAwait(false);

        // Same steps as DecodeIntoAsync, at 16 bits per channel.
        PromoteFrameMetadata(image);
        image.Mutate(x => x.AutoOrient());
        if (image.Width != width || image.Height != height)
        {
            image.Mutate(x => x.Resize(new ResizeOptions
            {
                Size = new Size(width, height),
                Mode = ResizeMode.Crop,
                Sampler = KnownResamplers.Lanczos3,
            }));
        }

        // One Rgb48 per output pixel, allocated per frame; the converter reads these and writes
        // the 8-bit result straight into the rented buffer.
        var pixels = new Rgb48[width * height];
        image.CopyPixelsTo(pixels);
        RgbToSrgbConverter converter;
        try
        {
            // For "icc" the image's ICC bytes are passed, which are null when the file has none;
            // any other conversion name gets null.
            converter = FrameColorDecision.ConverterFor(frame.ColorConversion,
                frame.ColorConversion == "icc"
                    ? image.Metadata.IccProfile?.ToByteArray()
                    : null);
        }
        catch (InvalidOperationException ex)
        {
            // Prefixed with the file name so a failure in a long series names the frame; the
            // original stays as the inner exception.
            throw new InvalidOperationException($"{Path.GetFileName(frame.FilePath)}: {ex.Message}", ex);
        }

        // Writes width * height * 3 bytes, the same span the 8-bit path fills.
        converter.ConvertFrom16(pixels, buffer.AsSpan(0, width * height * 3));
    }

    /// <summary>
    /// Picks the in-place 8-bit converter; a null result leaves the pixels as decoded.
    /// </summary>
    private static RgbToSrgbConverter? ConverterFor(
        TimelapseFrameDescriptor frame, RasterImage<Rgb24> image)
    {
        if (frame.IsRaw)
        {
            // RAW previews are converted as BT.709-coded.
            return RgbToSrgbConverter.Bt709Coded;
        }

        try
        {
            // The same choice as the wide path, made on the 8-bit image's metadata.
            return FrameColorDecision.ConverterFor(frame.ColorConversion,
                frame.ColorConversion == "icc"
                    ? image.Metadata.IccProfile?.ToByteArray()
                    : null);
        }
        catch (InvalidOperationException ex)
        {
            throw new InvalidOperationException($"{Path.GetFileName(frame.FilePath)}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// RAW files go through the embedded-preview decoder; other files are decoded directly with the
    /// wide path's options, at 8 bits per channel.
    /// </summary>
    private static async Task<RasterImage<Rgb24>> LoadAsync(
        TimelapseFrameDescriptor frame, int longSide, CancellationToken ct)
    {
        if (frame.IsRaw)
        {
            // A null result becomes an error naming the file, which fails the whole encode.
            var pngBytes = RawImageDecoder.DecodePreviewJpeg(frame.FilePath, longSide, RawPreviewQuality)
                           ?? throw new InvalidOperationException("RAW frame could not be decoded: " + Path.GetFileName(frame.FilePath));

            // Decoded synchronously from bytes; nothing on the RAW path checks ct.
            return RasterImage.Load<Rgb24>(pngBytes);
        }

        return await RasterImage.LoadAsync<Rgb24>(new ImageDecodeOptions
        {
            // See the wide path above.
            SkipMetadata = false,
            DecodeSize = new Size(longSide, longSide),

            // See the wide path above.
            Sampler = KnownResamplers.Lanczos3,

            // See the wide path above.
            FrameLimit = 1,
        }, frame.FilePath, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Example: stderr "a\n\nb\r\nc\nd" gives "ffmpeg exited with code 1: b | c | d"; empty or
    /// whitespace-only stderr gives "ffmpeg exited with code 1." with no tail.
    /// </summary>
    private static string FormatFfmpegFailure(int exitCode, string stderr)
    {
        var lines = stderr.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var tail = string.Join(" | ", lines.TakeLast(3));
        return tail.Length > 0
            ? $"ffmpeg exited with code {exitCode}: {tail}"
            : $"ffmpeg exited with code {exitCode}.";
    }

    /// <summary>
    /// Up to five attempts, 200 ms apart, so at most about 800 ms of sleeping; it blocks the
    /// calling thread with Thread.Sleep and never throws.
    /// </summary>
    private void TryDelete(string path)
    {
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                // A file that is already gone counts as success.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex) when (attempt < 5)
            {
                _logger.LogDebug(ex, "Partial timelapse output still held, retrying: {Path}", path);
                Thread.Sleep(200);
                continue;
            }
            catch (Exception ex)
            {
                // The last attempt is logged as a warning.
                _logger.LogWarning(ex,
                    "Partial timelapse output could not be deleted and is left at {Path}", path);
                break;
            }

            // Reached after a successful attempt and ends the loop.
            break;
        }
    }
}
