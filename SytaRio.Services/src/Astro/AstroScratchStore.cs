using System.Runtime.InteropServices;
using SytaRio.Astro.Imaging;
using SytaRio.Astro.Integrate;
using SytaRio.Astro.Measure;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.Astro;

/// <summary>
/// Decodes each frame once into a per-channel float file on disk, so a stack reads
/// its rows from scratch instead of holding every frame in memory.
/// </summary>
public sealed class AstroScratchStore : IDisposable
{
    private readonly IAstroFileReader _reader;
    private readonly ILogger _logger;
    private readonly string _directory;
    private readonly bool _ownsDirectory;
    /// <summary>
    /// Keys are matched ignoring case, so two keys differing only in case share one scratch file
    /// and one entry.
    /// </summary>
    private readonly Dictionary<string, ScratchFrame> _frames =
        new(StringComparer.OrdinalIgnoreCase);

    private bool _disposed;

    public IReadOnlyList<float> CameraWhiteBalance { get; private set; } = [];

    public AstroScratchStore(
        IAstroFileReader reader,
        ILogger logger,
        string? directory = null)
    {
        _reader = reader;
        _logger = logger;
        // Without a directory each store gets its own folder named from a fresh GUID, so two
        // stacks never share scratch files. Only a folder the store creates is deleted at dispose.
        _ownsDirectory = directory is null || !Directory.Exists(directory);
        _directory = directory
            ?? Path.Combine(Path.GetTempPath(), "sytario-astro-stack-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_directory);
    }

    /// <summary>
    /// Known only after the first frame is read.
    /// </summary>
    public int ChannelCount { get; private set; }

    /// <summary>One file is one write of W·H·channels floats.</summary>
    public long BytesWritten { get; private set; }

    public string ScratchDirectory => _directory;

    /// <summary>
    /// Decode one frame's channels to scratch, once.
    /// </summary>
    /// <param name="findTrails">Look for streaks while each channel is in memory anyway.</param>
    public MaterializedFrame Materialize(
        string key, string filePath, CancellationToken ct,
        bool findTrails = false, double psfFwhm = double.NaN)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A key already on disk is not decoded again; only its size comes back, and no trails,
        // because the streak search ran only on the first call.
        if (_frames.TryGetValue(key, out var existing))
        {
            return new MaterializedFrame(existing.Width, existing.Height, Trails: null);
        }

        try
        {
            using var source = _reader.Open(filePath, ct);
            if (source is null)
            {
                _logger.LogWarning("[ASTRO-STACK] {File} could not be opened.", filePath);
                return null;
            }

            // A source reporting zero channels is still written as one plane.
            var channels = Math.Max(1, source.ChannelCount);
            // The first frame that opens fixes the session's channel count; every later frame is
            // measured against it.
            if (ChannelCount == 0)
            {
                ChannelCount = channels;
            }

            // White balance is taken from the first frame that has one and matches the channel
            // count; later frames never replace it.
            if (CameraWhiteBalance.Count == 0 && source.CameraWhiteBalance.Count > 0
                && channels == ChannelCount)
            {
                CameraWhiteBalance = source.CameraWhiteBalance;
            }
            else if (channels != ChannelCount)
            {
                _logger.LogWarning(
                    "[ASTRO-STACK] {File} has {Channels} channels where the session has {Expected}.",
                    filePath, channels, ChannelCount);
                return null;
            }

            // SafeName can map two keys to one name, so the entry count is appended to keep each
            // frame's file distinct.
            var file = Path.Combine(_directory, SafeName(key) + "-" + _frames.Count + ".f32");
            // With three or more channels the primary is channel 1, otherwise channel 0.
            var primary = channels >= 3 ? 1 : 0;
            TrailSurvey trails = null;
            using (var stream = new FileStream(
                file, FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: 1 << 20, FileOptions.SequentialScan))
            {
                // One row of bytes at a time — never the whole frame, which is the
                // memory this exists to not have.
                var buffer = new byte[source.Width * sizeof(float)];
                for (var ch = 0; ch < channels; ch++)
                {
                    ct.ThrowIfCancellationRequested();
                    var plane = source.GetChannel(ch, ct);
                    if (findTrails && ch == primary)
                    {
                        // Only the primary — a streak looks the same in every
                        // channel, and three searches would cost what the one saves.
                        trails = FindTrails(plane, filePath, psfFwhm, ct);
                    }
                    for (var row = 0; row < plane.Height; row++)
                    {
                        var pixels = plane.Row(row);
                        // The row's floats are copied as raw bytes in machine byte order, which is
                        // the order ReadRows casts them back in.
                        var bytes = MemoryMarshal.AsBytes(pixels);
                        bytes.CopyTo(buffer);
                        stream.Write(buffer, 0, pixels.Length * sizeof(float));
                    }
                }
            }

            var frame = new ScratchFrame(file, source.Width, source.Height, channels);
            // The frame is registered only after its stream is closed, so a failed write leaves no
            // entry pointing at a partial file.
            _frames[key] = frame;
            // The count is widened to long before multiplying; for example 6000·4000·3·4 is
            // 288,000,000 bytes, and larger frames would overflow an int.
            BytesWritten += (long)source.Width * source.Height * channels * sizeof(float);
            return new MaterializedFrame(frame.Width, frame.Height, trails);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "[ASTRO-STACK] {File} could not be written to scratch.", filePath);
            return null;
        }
    }

    /// <summary>
    /// Estimates the background of one plane and searches it for streaks.
    /// </summary>
    private TrailSurvey FindTrails(FloatPlane plane, string filePath, double psfFwhm,
        CancellationToken ct)
    {
        try
        {
            // The background estimate is made first because the streak search needs it as a
            // baseline.
            var bg = BackgroundEstimator.Estimate(plane, BackgroundOptions.Default, ct);
            var hot = DefectDetector.Trails(
                plane, bg, psfFwhm, DefectOptions.Default, ct);
            if (hot.Refused)
            {
                _logger.LogInformation(
                    "[ASTRO-STACK] {File}: {Count} streak(s) found but the mask covered {Coverage:P1} of the frame, which is too much to be a streak - the frame is used whole.",
                    Path.GetFileName(filePath), hot.Count, hot.Coverage);
            }
            else if (hot.Any)
            {
                _logger.LogInformation(
                    "[ASTRO-STACK] {File}: {Count} streak(s), covering {Coverage:P2} of the frame.",
                    Path.GetFileName(filePath), hot.Count, hot.Coverage);
            }
            return hot;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed scan leaves the frame unmasked, so a backend bug can never make
            // a good frame look masked.
            _logger.LogWarning(ex, "[ASTRO-STACK] {File}: the streak search failed.", filePath);
            return null;
        }
    }

    public IStackFrameReader ChannelReader(int channel) => new ChannelView(this, channel);

    /// <summary>
    /// A single-channel window onto the scratch.
    ///
    /// A seek-and-read per requested row, which over a row window is a sequential pass.
    ///
    /// Rows outside the image come back NaN, matching every other source's contract:
    /// the accumulator has to reject a shifted sample, and a NaN is the representation
    /// it already handles.
    /// </summary>
    private sealed class ChannelView(AstroScratchStore store, int channel) : IStackFrameReader
    {
        public (int Width, int Height) SizeOf(string key)
        {
            var frame = store.Frame(key);
            return (frame.Width, frame.Height);
        }

        public void ReadRows(
            string key, int firstRow, int rowCount, Span<float> destination, CancellationToken ct)
        {
            var frame = store.Frame(key);
            var stream = frame.Stream;

            // One channel plane is contiguous in the file, so a channel's rows are as
            // sequential as any other reader's.
            var plane = (long)channel * frame.Width * frame.Height * sizeof(float);
            var rowBytes = frame.Width * sizeof(float);
            var bytes = new byte[rowBytes];

            for (var r = 0; r < rowCount; r++)
            {
                ct.ThrowIfCancellationRequested();
                var source = firstRow + r;
                var row = destination.Slice(r * frame.Width, frame.Width);
                // The uint cast sends negative rows to huge values, so one comparison catches rows
                // above and below the image.
                if ((uint)source >= (uint)frame.Height)
                {
                    row.Fill(float.NaN);
                    continue;
                }

                stream.Seek(plane + (long)source * rowBytes, SeekOrigin.Begin);
                // ReadExactly throws on a short read instead of returning a partly filled row.
                stream.ReadExactly(bytes, 0, rowBytes);
                MemoryMarshal.Cast<byte, float>(bytes).CopyTo(row);
            }
        }
    }

    private ScratchFrame Frame(string key)
    {
        if (!_frames.TryGetValue(key, out var frame))
        {
            throw new InvalidOperationException(
                $"The frame '{key}' was never materialized.");
        }
        return frame;
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed) return;
        _disposed = true;
        // Each frame closes its handle and removes its file before the directory is deleted, since
        // an open handle could block the delete.
        foreach (var frame in _frames.Values)
        {
            frame.Dispose();
        }
        _frames.Clear();

        try
        {
            if (_ownsDirectory && Directory.Exists(_directory))
            {
                Directory.Delete(_directory, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "[ASTRO-STACK] Scratch at {Directory} could not be removed.", _directory);
        }
    }

    private static string SafeName(string key) =>
        new string([.. key.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)])[
            ^Math.Min(96, key.Length)..];
}
