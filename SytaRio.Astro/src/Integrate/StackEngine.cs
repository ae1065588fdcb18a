using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Astro.Imaging;
using SytaRio.Astro.Weights;
using SytaRio.Core.Models;

namespace SytaRio.Astro.Integrate {
    public static class StackEngine {
        /// <summary>
        /// Stacks streamed frames a band at a time, so only a band of every frame is held in memory rather
        /// than the whole image.
        ///
        /// The image is walked in horizontal bands. Each band goes through every frame before the next
        /// band is considered, and all frames share one batch of worker tasks that take one output row
        /// at a time. A band of a frame is a rectangular window, and its rows are requested from the
        /// reader in one call per frame.
        ///
        /// Resident during a strip is one buffer of every frame (bandRows x width floats each).
        /// </summary>
        public static StackResult Combine(IStackFrameReader reader, IReadOnlyList<FrameContribution> frames, int width, int height, StackOptions? options = null, StripPlan? plan = null, IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default) {
            ArgumentNullException.ThrowIfNull(reader);
            ArgumentNullException.ThrowIfNull(frames);
            ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
            ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
            if (options is null) options = StackOptions.Default;
            if (frames.Count == 0) throw new ArgumentException("There are no frames to combine.", nameof(frames));
            // The default plan caps strip buffers at 1 GiB (1L << 30 bytes).
            if (plan is null) plan = StripPlanner.Plan(width, height, frames.Count, maxBufferBytes: 1L << 30, method: options.Method);

            var output = FloatPlane.Allocate(width, height);
            // Computed as long so an oversized output becomes zero instead of wrapping; 50000 x
            // 50000 exceeds int.MaxValue. Zero is rejected below.
            int count = (long)width * height <= int.MaxValue ? width * height : 0;
            var contributing = new ushort[count];
            var rejected = new ushort[count];
            if (count == 0) throw new ArgumentException("The output is too large to index.", nameof(width));

            var weights = new double[frames.Count];
            var inverses = frames.Select(f => f.Transform.Inverse).ToArray();
            var offsets = frames.Select(f => f.Background).ToArray();
            var normalizations = frames.Select(f => f.Normalization).ToArray();

            // Average gives every frame weight 1; other modes clamp negative weights to 0 so no
            // frame counts against the mean.
            for (int i = 0; i < frames.Count; i++) weights[i] = options.Method == StackMethod.Average ? 1.0 : Math.Max(0, frames[i].Weight);
            // Local weight maps are kept only for frames whose weights vary; when none do, the per-frame
            // weights are used as they are.
            WeightMap[]? maps = options.Method == StackMethod.Average ? null : frames.Select(f => f.LocalWeights is not null && !f.LocalWeights.IsUniform ? f.LocalWeights : null).ToArray();
            // With no maps left, each worker shares the frame weight array read-only instead of
            // filling its own per pixel.
            if (maps is not null && Array.TrueForAll(maps, map => map is null)) maps = null;

            // Excluded pixels are matched against the scene, so the transform that carries output pixels
            // back to the frame is reused.
            FrameMask?[] masks = frames.Select(f => f.Excluded is { IsEmpty: false } mask ? mask : null).ToArray();
            if (Array.TrueForAll(masks, mask => mask is null)) masks = null;

            // Ceiling division: 1000 rows in strips of 256 gives 4 strips, the last holding 232
            // rows.
            int strips = (height + plan.StripRows - 1) / plan.StripRows;
            for (int strip = 0; strip < strips; strip++) {
                ct.ThrowIfCancellationRequested();
                int firstRow = strip * plan.StripRows;
                int rows = Math.Min(plan.StripRows, height - firstRow);
                CombineStrip(reader, frames, inverses, normalizations, offsets, maps, masks, output, contributing, rejected, firstRow, rows, width, weights, options, ct);
                progress?.Report((strip + 1, strips));
            }
            return new StackResult(output, contributing, rejected);
        }

        /// <summary>
        /// Each output row is independent: it reads a few source rows from every frame, combines them,
        /// and writes its own row of the output and its own counts. Workers share the read-only state
        /// (transforms, band buffers, weights) and own one per-pixel scratch each.
        /// </summary>
        private static void CombineStrip(IStackFrameReader reader, IReadOnlyList<FrameContribution> frames, AstroTransform[] inverses, FrameNormalization[] normalizations, float[] backgrounds, WeightMap?[]? maps, FrameMask?[]? masks, FloatPlane output, ushort[] contributing, ushort[] rejected, int firstRow, int rows, int width, double[] weights, StackOptions options, CancellationToken ct) {
            // The source rows a strip needs are found by mapping the strip's corners back into each frame.
            var bands = new float[frames.Count][];
            var bandFirstRow = new int[frames.Count];
            var bandRows = new int[frames.Count];
            var bandWidth = new int[frames.Count];
            for (int i = 0; i < frames.Count; i++) {
                ct.ThrowIfCancellationRequested();
                (int frameWidth, int frameHeight) = reader.SizeOf(frames[i].Key);
                (double low, double high) = MappedRowRange(inverses[i], firstRow, rows, width);
                // Two extra rows each side keep the bilinear neighbour row inside the band at the
                // edges of the mapped range; low 10.3, high 40.7 reads rows 8 to 43.
                int first = (int)Math.Floor(low) - 2;
                int last = (int)Math.Ceiling(high) + 2;
                bandFirstRow[i] = first;
                bandRows[i] = Math.Max(0, last - first + 1);
                bandWidth[i] = frameWidth;
                // A band wholly off the frame gets zero rows, so every sample from it is NaN.
                if (bandRows[i] <= 0 || first > frameHeight || last < 0) { bands[i] = []; bandRows[i] = 0; continue; }
                // A band too large to index becomes empty and is then treated as missing, like an
                // off-frame band.
                bands[i] = new float[(long)bandRows[i] * frameWidth <= int.MaxValue ? bandRows[i] * frameWidth : 0];
                if (bands[i].Length == 0) { bandRows[i] = 0; continue; }
                reader.ReadRows(frames[i].Key, first, bandRows[i], bands[i], ct);
            }

            // Each worker owns its per-pixel buffers, so the heap is touched a thread count of times per
            // band rather than once per output pixel.
            var strategy = new ParallelOptions { CancellationToken = ct };
            // Each row writes only its own output row and count indices, so workers need no
            // locking.
            Parallel.For(firstRow, firstRow + rows, strategy,
                localInit: () => new RowBuffers(frames.Count, maps is not null, weights),
                body: (y, _, buffers) => {
                    float[] samples = buffers.Samples, scratch = buffers.Scratch;
                    double[] pixelWeights = buffers.Weights;
                    var row = output.Row(y);
                    for (int x = 0; x < width; x++) {
                        for (int i = 0; i < frames.Count; i++) {
                            samples[i] = Sample(bands[i], bandFirstRow[i], bandRows[i], bandWidth[i], inverses[i], normalizations[i], backgrounds[i], x, y);
                        }
                        // Samples that fall in a frame's excluded region are left out of the combination.
                        if (masks is not null) {
                            for (int i = 0; i < frames.Count; i++) {
                                // Samples already NaN carry no data, so their mask lookup is
                                // skipped.
                                if (masks[i] is { } mask && float.IsFinite(samples[i])) {
                                    (double ox, double oy) = inverses[i].Apply(x, y);
                                    // Excluded samples are marked with the same NaN that Sample
                                    // returns for missing data.
                                    if (mask.Covers(ox, oy)) samples[i] = float.NaN;
                                }
                            }
                        }
                        if (maps is not null) {
                            for (int i = 0; i < frames.Count; i++) {
                                // Every slot is rewritten per pixel, so no earlier pixel's weight
                                // lingers.
                                if (maps[i] is not { } map || !float.IsFinite(samples[i])) { pixelWeights[i] = weights[i]; continue; }
                                (double ox, double oy) = inverses[i].Apply(x, y);
                                // Clamping to [0, 1] lets a map only scale a frame's weight down:
                                // weight 2.0 with map value 0.25 gives 0.5.
                                pixelWeights[i] = weights[i] * Math.Clamp(map.SampleAt(ox, oy), 0f, 1f);
                            }
                        }

                        var combined = StackCombiner.Combine(samples, pixelWeights, scratch, options);
                        row[x] = combined.Value;
                        int index = y * width + x;
                        // Counts saturate at 65535 instead of wrapping to small numbers.
                        contributing[index] = (ushort)Math.Min(combined.Contributing, ushort.MaxValue);
                        rejected[index] = (ushort)Math.Min(combined.Rejected, ushort.MaxValue);
                    }
                    return buffers;
                },
                localFinally: _ => { });
        }

        /// <summary>
        /// Row extent an output row range draws on. A frame whose map is not monotone up the page (a
        /// rotation, a roll) responds to the two extreme columns, so all four corners are sampled.
        /// </summary>
        private static (double Low, double High) MappedRowRange(AstroTransform inverse, int firstRow, int rows, int width) {
            int lastRow = firstRow + rows - 1;
            var corners = new[] { inverse.Apply(0, firstRow), inverse.Apply(width - 1, firstRow), inverse.Apply(0, lastRow), inverse.Apply(width - 1, lastRow) };
            double low = double.MaxValue, high = double.MinValue;
            foreach ((_, double y) in corners) { if (y < low) low = y; if (y > high) high = y; }
            return (low, high);
        }

        /// <summary>
        /// Without maps, Weights is the shared frame weight array, never written; with maps each
        /// worker gets its own.
        /// </summary>
        private sealed class RowBuffers {
            public RowBuffers(int frames, bool weightsVary, double[] shared) {
                Samples = new float[frames];
                Scratch = new float[frames];
                Weights = weightsVary ? new double[frames] : shared;
            }
            public float[] Samples { get; }
            public float[] Scratch { get; }
            public double[] Weights { get; }
        }

        private static float Sample(float[] band, int bandFirstRow, int bandRows, int bandWidth, AstroTransform inverse, FrameNormalization normalization, float background, int x, int y) {
            if (bandRows == 0) return float.NaN;
            (double sourceX, double sourceY) = inverse.Apply(x, y);
            int x0 = (int)Math.Floor(sourceX), y0 = (int)Math.Floor(sourceY);
            float fx = (float)(sourceX - x0), fy = (float)(sourceY - y0);
            // A zero fraction skips the neighbour, so a source point exactly on the band's last
            // column or row still samples.
            bool interpolateX = fx > 0, interpolateY = fy > 0;
            int row0 = y0 - bandFirstRow;
            // Points whose pixel or needed neighbour lies outside the band yield NaN instead of an
            // edge value.
            if (x0 < 0 || x0 >= bandWidth || (interpolateX && x0 + 1 >= bandWidth)) return float.NaN;
            if (row0 < 0 || row0 >= bandRows || (interpolateY && row0 + 1 >= bandRows)) return float.NaN;
            int i0 = row0 * bandWidth + x0, i1 = interpolateY ? i0 + bandWidth : i0;
            float v00 = band[i0], v10 = interpolateX ? band[i0 + 1] : v00, v01 = band[i1], v11 = interpolateX ? band[i1 + 1] : v01;
            if (!float.IsFinite(v00) || !float.IsFinite(v10) || !float.IsFinite(v01) || !float.IsFinite(v11)) return float.NaN;
            // Bilinear blend: corners 10, 20, 30, 40 with fx 0.5 and fy 0.25 give a 15, b 35,
            // value 20.
            float a = v00 + (v10 - v00) * fx, b = v01 + (v11 - v01) * fx, value = a + (b - a) * fy;
            return normalization.IsIdentity ? value : normalization.Apply(value, background);
        }
    }
}
