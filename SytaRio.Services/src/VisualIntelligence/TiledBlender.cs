/*
 * Upscales an image by running a caller-supplied model on fixed-size source tiles and merging the
 * overlapping outputs. Blend lays out tile origins and turns each tile into a normalized RGB
 * tensor. The first result fixes the output scale and allocates an Accumulator, and each output is
 * added under a weight mask chosen by which image edges the tile touches. FinalizeTo then divides
 * by the summed weight into a canvas from UpscaleCanvasFactory, and optional diagnostics summarize
 * coverage and seam residuals on a thumbnail grid. Blend's finally block frees the accumulator,
 * while the canvas goes to the caller.
 */
using System.Buffers;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Runs a model tile-by-tile and blends the outputs into one clean image.
///
/// Source tiles of the model's input size are taken on a fixed stride of
/// (input size - overlap). Each tile's output is weighted by a window that
/// depends on whether the tile touches the leading or trailing image edge on
/// each axis, accumulated as RGB*weight plus weight, and finally normalized by
/// the summed weight. Output pixels whose total weight is ≤ ε are reported,
/// not re-run.
/// </summary>
internal static class TiledBlender
{
    /// <summary>
    /// Weights at or below this count as uncovered, and it floors divisors so normalization never
    /// divides by zero.
    /// </summary>
    private const float Epsilon = 1e-6f;
    /// <summary>
    /// This is the target long side of the diagnostic thumbnail, but the reduction is by an integer
    /// factor, so it can be exceeded: 2000 pixels wide gives factor 3 and 666 cells.
    /// </summary>
    private const int MaxThumb = 512;

    /// <summary>
    /// Orchestrate the full clean-tiled blend.
    ///
    /// <paramref name="runTile"/> receives the preprocessed tile tensor and
    /// returns the model's output plus its actual output size.
    /// </summary>
    public static BlendOutcome Blend(
        RasterImage<Rgb24> source,
        int modelInputSize,
        int sourceOverlap,
        bool useDisk,
        Func<DenseTensor<float>, (float[] Output, int Size)> runTile,
        BlendWindowKind windowKind,
        bool computeDiagnostics,
        Action<int, int>? onTileProgress,
        CancellationToken ct)
    {
        int w = source.Width, h = source.Height;
        // Overlap is kept between 4 and half the tile, and Math.Clamp throws when modelInputSize
        // is below 8 because the minimum would exceed the maximum. Example: tile 128 and overlap
        // 16 give stride 112.
        int overlap = Math.Clamp(sourceOverlap, 4, modelInputSize / 2);
        int stride = Math.Max(1, modelInputSize - overlap);

        // Tile origins on a fixed stride.
        var positions = new List<(int X, int Y)>();
        // Rows stop after the first row whose tile reaches the bottom, so h 300, tile 128 and
        // stride 112 give rows 0, 112 and 224. Columns continue while the origin is inside the
        // width. A zero width or height yields no positions.
        for (int y = 0; y < h; y += stride)
        {
            for (int x = 0; x < w; x += stride)
                positions.Add((x, y));
            if (y + modelInputSize >= h) break;
        }

        // Declare stitch geometry from the first actual inference output.
        Accumulator? acc = null;
        int scale = 0;
        int outSize = 0;
        TileGeometry geom = new(modelInputSize, 0, modelInputSize, overlap, overlap, overlap, 1);
        // The cache is keyed by the four edge flags, so at most 16 masks are built and shared
        // across tiles.
        var weightCache = new Dictionary<int, float[]>();

        try
        {
            for (int i = 0; i < positions.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var (x0, y0) = positions[i];
                var input = BuildInputTensor(source, x0, y0, modelInputSize);
                var (output, size) = runTile(input);

                if (acc is null)
                {
                    // Only the first tile's size is read, and every later output is indexed as
                    // outSize by outSize. Example: input 128 and output 512 give scale 4, output
                    // overlap 64, half-window clamp(64, 1, 256) = 64, and an accumulator of w*4 by
                    // h*4.
                    outSize = size;
                    scale = Math.Max(1, outSize / modelInputSize);
                    int outOverlap = overlap * scale;
                    int outHalf = Math.Clamp(outOverlap, 1, outSize / 2);
                    geom = new TileGeometry(modelInputSize, 0, outSize, overlap, outOverlap,
                                            outHalf, scale);
                    acc = new Accumulator(useDisk, w * scale, h * scale);
                }

                // A tile is first on an axis when it starts at 0, and last when its input window
                // reaches the far edge; a tile spanning the whole image is both.
                bool first  = x0 <= 0;
                bool first_y = y0 <= 0;
                bool last   = x0 + modelInputSize >= w;
                bool last_y = y0 + modelInputSize >= h;

                // Example: the top-left tile of a multi-tile image gets key 1 | 4 = 5, and a fully
                // interior tile gets key 0.
                int cacheKey = (first ? 1 : 0) | (last ? 2 : 0) | (first_y ? 4 : 0) | (last_y ? 8 : 0);
                if (!weightCache.TryGetValue(cacheKey, out var tileWeights))
                {
                    tileWeights = TileWeighting.Build(
                        outSize, outSize, geom.BlendWindow,
                        first, last, first_y, last_y, windowKind);
                    weightCache[cacheKey] = tileWeights;
                }
                // Origins are scaled into output pixels, and AddTile clips the parts of edge tiles
                // that fall beyond the accumulator.
                acc.AddTile(output, outSize, x0 * scale, y0 * scale, tileWeights);

                onTileProgress?.Invoke(i + 1, positions.Count);
            }

            // The accumulator is still null here only when there were no positions, which happens
            // when the width or height is zero.
            acc ??= new Accumulator(useDisk, w, h);
            scale = scale == 0 ? 1 : scale;

            // Finalize into the canvas (disk-backed when requested).
            var canvas = UpscaleCanvasFactory.Create(useDisk, acc.Width, acc.Height);
            try
            {
                var (zeroWeight, nonFinite) = acc.FinalizeTo(canvas);

                BlendDiagnostics? diag = null;
                if (computeDiagnostics)
                    diag = BuildDiagnostics(acc, canvas, geom, zeroWeight, nonFinite);

                return new BlendOutcome(canvas, geom, positions.Count,
                                        zeroWeight, nonFinite, diag);
            }
            catch
            {
                // On failure the canvas is released here; on success the caller owns it through
                // BlendOutcome.
                canvas.Dispose();
                throw;
            }
        }
        finally
        {
            acc?.Dispose();
        }
    }

    /// <summary>
    /// Builds a 1x3xtile x tile tensor in planar R, G, B order, with bytes scaled to [0,1]. Source
    /// coordinates are clamped, so a tile past an edge repeats the last column or row: x0 224, tile
    /// 128 and width 300 read column 299 for every x of 76 or more.
    /// </summary>
    private static DenseTensor<float> BuildInputTensor(RasterImage<Rgb24> source, int x0, int y0, int tile)
    {
        var t = new DenseTensor<float>(new[] { 1, 3, tile, tile });
        int maxX = source.Width - 1, maxY = source.Height - 1;
        for (int y = 0; y < tile; y++)
        {
            int sy = Math.Clamp(y0 + y, 0, maxY);
            for (int x = 0; x < tile; x++)
            {
                int sx = Math.Clamp(x0 + x, 0, maxX);
                var px = source[sx, sy];
                t[0, 0, y, x] = px.R / 255f;
                t[0, 1, y, x] = px.G / 255f;
                t[0, 2, y, x] = px.B / 255f;
            }
        }
        return t;
    }

    /// <summary>
    /// Collapses the output by an integer factor, so 4096x2048 gives factor 8 and 512x256 cells.
    /// heat holds each cell's mean weight scaled so the largest is 1, and cov holds the fraction of
    /// pixels above Epsilon. Leftover pixels fold into the last row or column.
    /// </summary>
    private static BlendDiagnostics BuildDiagnostics(
        Accumulator acc, IUpscaleCanvas canvas, TileGeometry g,
        bool hasZeroWeight, bool hasNonFinite)
    {
        int w = acc.Width, h = acc.Height;
        int scaleDown = Math.Max(1, Math.Max(w, h) / MaxThumb);
        int tw = Math.Max(1, w / scaleDown), th = Math.Max(1, h / scaleDown);

        var heat = new float[tw * th];
        var cov  = new float[tw * th];
        var cnt  = new int[tw * th];

        for (int y = 0; y < h; y++)
        {
            int dy = Math.Min(th - 1, y / scaleDown);
            for (int x = 0; x < w; x++)
            {
                float wgt = acc.Weight(x, y);
                int i = dy * tw + Math.Min(tw - 1, x / scaleDown);
                heat[i] += wgt;
                cov[i]  += wgt > Epsilon ? 1f : 0f;
                cnt[i]++;
            }
        }

        // Starting at Epsilon keeps the division below finite when every weight is zero.
        float hmax = Epsilon;
        for (int i = 0; i < heat.Length; i++)
        {
            if (cnt[i] > 0) { heat[i] /= cnt[i]; cov[i] /= cnt[i]; }
            hmax = MathF.Max(hmax, heat[i]);
        }
        for (int i = 0; i < heat.Length; i++)
            heat[i] = Math.Clamp(heat[i] / hmax, 0f, 1f);

        var (edge, maxL, meanL) = SeamAnalysis(canvas, g, tw, th, scaleDown);

        return new BlendDiagnostics(maxL, meanL, hasZeroWeight, hasNonFinite, tw, th, heat, cov, edge);
    }

    /// <summary>
    /// Cheap residual-seam heuristic: for each interior seam line, compare
    /// the mean gradient across the seam against the gradient on either side.
    /// A structure-vs-flat proxy, not a PSNR measure.
    /// </summary>
    private static (float[] Edge, float MaxLine, float MeanLine) SeamAnalysis(
        IUpscaleCanvas canvas, TileGeometry g, int tw, int th, int scaleDown)
    {
        int w = canvas.Width;
        int h = canvas.Height;
        // This is the spacing of candidate seams in output pixels; ModelInputSize 128,
        // SourceOverlap 16 and Scale 4 give one every 448 pixels.
        int midStride = Math.Max(1, (g.ModelInputSize - g.SourceOverlap) * g.Scale);

        var edge = new float[tw * th];
        // Luminance uses the Rec. 601 weights and is held in a managed float array of w*h entries.
        var lum = new float[w * h];
        for (int y = 0; y < h; y++)
        {
            var row = canvas.Row(y);
            int baseIndex = y * w;
            for (int x = 0; x < w; x++)
            {
                var px = row[x];
                lum[baseIndex + x] = (0.299f * px.R + 0.587f * px.G + 0.114f * px.B) / 255f;
            }
        }

        // vertical seam lines: intermediate output stride boundaries, never image edges
        float maxLine = 0, sumLine = 0;
        int nLines = 0;
        // Keeping seamX between 3 and w-4 keeps the samples from seamX-3 to seamX+2 inside the
        // row. line is the mean jump across the seam and flat is the mean jump two pixels to
        // either side, and only the excess counts. Example: 0.05 across and 0.02 beside give
        // residual 0.03 and edge intensity 0.18.
        for (int seamX = midStride; seamX < w - 3; seamX += midStride)
        {
            if (seamX < 3) continue;
            float line = 0, flat = 0;
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                line += MathF.Abs(lum[row + seamX] - lum[row + seamX - 1]);
                flat += 0.5f * (MathF.Abs(lum[row + seamX - 2] - lum[row + seamX - 3])
                              + MathF.Abs(lum[row + seamX + 2] - lum[row + seamX + 1]));
            }

            float resid = MathF.Max(0f, line / h - flat / h);
            maxLine = MathF.Max(maxLine, resid);
            sumLine += resid;
            nLines++;

            // The residual is stamped down the whole thumbnail column, keeping the larger value
            // where seams share a column.
            int ex = Math.Min(tw - 1, seamX / scaleDown);
            for (int ty = 0; ty < th; ty++)
                edge[ty * tw + ex] = MathF.Max(edge[ty * tw + ex],
                                               Math.Clamp(resid * 6f, 0f, 1f));
        }

        // Horizontal seams get the same measure, comparing rows seamY-1 and seamY against rows two
        // away.
        for (int seamY = midStride; seamY < h - 3; seamY += midStride)
        {
            if (seamY < 3) continue;
            float line = 0, flat = 0;
            for (int x = 0; x < w; x++)
            {
                line += MathF.Abs(lum[seamY * w + x] - lum[(seamY - 1) * w + x]);
                flat += 0.5f * (MathF.Abs(lum[(seamY - 2) * w + x] - lum[(seamY - 3) * w + x])
                              + MathF.Abs(lum[(seamY + 2) * w + x] - lum[(seamY + 1) * w + x]));
            }

            float resid = MathF.Max(0f, line / w - flat / w);
            maxLine = MathF.Max(maxLine, resid);
            sumLine += resid;
            nLines++;

            int ey = Math.Min(th - 1, seamY / scaleDown);
            for (int tx = 0; tx < tw; tx++)
                edge[ey * tw + tx] = MathF.Max(edge[ey * tw + tx],
                                               Math.Clamp(resid * 6f, 0f, 1f));
        }

        float meanLine = nLines > 0 ? sumLine / nLines : 0f;
        return (edge, maxLine, meanLine);
    }

    /// <summary>
    /// Float32 RGBW weighted accumulator, held in native memory or in a
    /// memory-mapped temporary file.
    /// </summary>
    private sealed class Accumulator : IDisposable
    {
        private readonly bool _disk;
        private readonly MemoryMappedFile? _file;
        private readonly MemoryMappedViewAccessor? _view;
        private readonly string? _tempPath;
        /// <summary>
        /// Each pixel holds four interleaved floats, R, G, B and weight, in row-major order.
        /// </summary>
        private unsafe float* _ptr;
        private bool _pointerAcquired;
        private bool _disposed;

        public int Width { get; }
        public int Height { get; }

        public unsafe Accumulator(bool disk, int width, int height)
        {
            Width = width;
            Height = height;
            _disk = disk;
            // The size is computed in long so that large outputs do not overflow int; 20000x20000
            // pixels need 6.4e9 bytes.
            long lengthBytes = (long)width * height * 4L * sizeof(float);

            if (!disk)
            {
                // AllocZeroed gives the zero start that the += in AddTile relies on.
                _ptr = (float*)NativeMemory.AllocZeroed((nuint)lengthBytes);
                return;
            }

            _tempPath = Path.Combine(Path.GetTempPath(), TempLitterSweeper.NameFor("SytaRio-Upscale-accum-", ".tmp"));
            FileStream? stream = null;
            try
            {
                // The mapping takes ownership of the stream, and DeleteOnClose removes the file
                // when the stream closes.
                stream = new FileStream(_tempPath, FileMode.CreateNew, FileAccess.ReadWrite,
                                        FileShare.None, bufferSize: 1, FileOptions.DeleteOnClose);
                _file = MemoryMappedFile.CreateFromFile(stream, null, lengthBytes,
                                                        MemoryMappedFileAccess.ReadWrite,
                                                        HandleInheritability.None, leaveOpen: false);
                _view = _file.CreateViewAccessor(0, lengthBytes, MemoryMappedFileAccess.ReadWrite);
                byte* pointer = null;
                _view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
                _ptr = (float*)pointer;
                _pointerAcquired = true;
            }
            catch
            {
                _view?.Dispose();
                _file?.Dispose();
                stream?.Dispose();
                try { if (File.Exists(_tempPath)) File.Delete(_tempPath); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Add one tile: RGB*weight into channels 0..2, weight into channel 3.
        /// </summary>
        public unsafe void AddTile(float[] output, int outSize,
                                   int ox0, int oy0,
                                   float[] weights)
        {
            // Output is planar, with R first, then G at offset chan and B at 2*chan, each indexed
            // like the weight mask.
            int chan = outSize * outSize;
            for (int dy = 0; dy < outSize; dy++)
            {
                int ry = oy0 + dy;
                // Pixels beyond the accumulator are skipped; for example, ox0 1792, outSize 512
                // and Width 2000 keep dx 0 to 207.
                if (ry < 0 || ry >= Height) continue;

                for (int dx = 0; dx < outSize; dx++)
                {
                    int rx = ox0 + dx;
                    if (rx < 0 || rx >= Width) continue;

                    int wIndex = dy * outSize + dx;
                    float weight = weights[wIndex];
                    long b = ((long)ry * Width + rx) * 4;

                    // contiguous RGBW -> cache-friendly scalar access
                    _ptr[b + 0] += output[wIndex] * weight;
                    _ptr[b + 1] += output[chan + wIndex] * weight;
                    _ptr[b + 2] += output[(chan * 2) + wIndex] * weight;
                    _ptr[b + 3] += weight;
                }
            }
        }

        public unsafe float Weight(int x, int y)
            => _ptr[((long)y * Width + x) * 4 + 3];

        /// <summary>
        /// Normalize each pixel by its summed weight and write bytes. Returns
        /// (hasZeroWeight, hasNonFinite).
        /// </summary>
        public unsafe (bool zeroWeight, bool nonFinite) FinalizeTo(IUpscaleCanvas canvas)
        {
            bool zero = false, nonFinite = false;
            for (int y = 0; y < Height; y++)
            {
                var row = canvas.Row(y);
                for (int x = 0; x < Width; x++)
                {
                    long b = ((long)y * Width + x) * 4;
                    float weight = _ptr[b + 3];
                    // An uncovered pixel is flagged, and dividing by Epsilon rather than its
                    // weight stops a zero weight from producing infinity.
                    if (weight <= Epsilon) zero = true;
                    float inverse = 1f / MathF.Max(weight, Epsilon);
                    float r = _ptr[b + 0] * inverse;
                    float gch = _ptr[b + 1] * inverse;
                    float bch = _ptr[b + 2] * inverse;
                    if (!float.IsFinite(r) || !float.IsFinite(gch) || !float.IsFinite(bch))
                        nonFinite = true;
                    row[x] = new Rgb24(To8(r), To8(gch), To8(bch));
                }
            }
            return (zero, nonFinite);
        }

        /// <summary>
        /// Clamps to [0,1], scales by 255 and rounds half up, so 0.5 becomes 128 and 1.2 becomes
        /// 255.
        /// </summary>
        private static byte To8(float v)
            => (byte)(((v < 0 ? 0 : v > 1 ? 1 : v) * 255f) + 0.5f);

        public unsafe void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_disk)
            {
                // The pointer is released before the view is disposed. Disposing the mapping then
                // closes the owned stream, which deletes the file.
                if (_pointerAcquired)
                {
                    _view!.SafeMemoryMappedViewHandle.ReleasePointer();
                    _pointerAcquired = false;
                }
                _view?.Dispose();
                _file?.Dispose();
                // DeleteOnClose removes the file when the stream disposes.
            }
            else if (_ptr != null)
            {
                NativeMemory.Free(_ptr);
            }
            _ptr = null;
        }
    }
}
