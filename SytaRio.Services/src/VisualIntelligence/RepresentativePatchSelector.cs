/*
 * Finds the strongest coarse tile in each analysis map, converts its center from map coordinates
 * to source pixels and builds a patch clamped inside the source image, dropping maps whose peak
 * falls below the signal threshold. Candidates are ranked by signal and kept greedily unless their
 * center lies within half a patch of an already kept one on both axes, up to the patch limit.
 * DetailConfidence is scanned twice, the second time center-weighted.
 */
namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Selects a small set of genuinely informative 128×128-source patches (analysis map → native pixels).
/// </summary>
public static class RepresentativePatchSelector
{
    public static IReadOnlyList<PatchRegion> Select(
        LocalImageAnalysisMaps maps,
        int patchSourceSize = 128,
        int maxPatches = 8,
        double minSignal = 0.12)
    {
        var candidates = new List<PatchRegion>();

        void AddFrom(PatchCategory cat, float[]? signal, bool centerWeighted = false)
        {
            if (signal is null) return;
            var (mx, my, val) = ArgMax(signal, maps.MapWidth, maps.MapHeight, centerWeighted);
            if (val < minSignal) return;
            // Multiplying before dividing keeps integer precision: a 256-wide map over a 4096-wide
            // source maps mx 136 to 2176, minus 64 gives 2112.
            var sx = mx * maps.SourceWidth / maps.MapWidth - patchSourceSize / 2;
            var sy = my * maps.SourceHeight / maps.MapHeight - patchSourceSize / 2;
            // The Math.Max keeps the upper bound non-negative when the source is narrower than a
            // patch, so the patch starts at 0 and its size is shrunk below.
            sx = Math.Clamp(sx, 0, Math.Max(0, maps.SourceWidth - patchSourceSize));
            sy = Math.Clamp(sy, 0, Math.Max(0, maps.SourceHeight - patchSourceSize));
            candidates.Add(new PatchRegion(cat, sx, sy,
                Math.Min(patchSourceSize, maps.SourceWidth),
                Math.Min(patchSourceSize, maps.SourceHeight), val));
        }

        AddFrom(PatchCategory.HighDetail, maps.DetailConfidence);
        AddFrom(PatchCategory.StrongEdges, maps.StrongEdge);
        AddFrom(PatchCategory.DefocusedRegion, maps.DefocusBlur);
        AddFrom(PatchCategory.FlatRegion, maps.FlatRegion);
        AddFrom(PatchCategory.NoisyRegion, maps.Noise);
        AddFrom(PatchCategory.JpegArtifactRegion, maps.JpegArtifact);
        AddFrom(PatchCategory.FineTextureRegion, maps.Texture);
        AddFrom(PatchCategory.FaceRegion, maps.FaceRegion);
        AddFrom(PatchCategory.MainSubjectRegion, maps.DetailConfidence, centerWeighted: true);

        // De-duplicate heavily overlapping selections, prefer higher signal.
        var selected = new List<PatchRegion>();
        foreach (var c in candidates.OrderByDescending(p => p.Signal))
        {
            if (selected.Count >= maxPatches) break;
            var cx = c.X + c.Width / 2;
            var cy = c.Y + c.Height / 2;
            // A candidate is skipped only when both center offsets are under half a patch.
            if (selected.Any(o => Math.Abs((o.X + o.Width / 2) - cx) < patchSourceSize / 2
                               && Math.Abs((o.Y + o.Height / 2) - cy) < patchSourceSize / 2)) continue;
            selected.Add(c);
        }

        return selected;
    }

    private static (int X, int Y, float Value) ArgMax(float[] map, int w, int h, bool centerWeighted)
    {
        // With no tiles the result is (0, 0, -1), which any non-negative minSignal rejects.
        var bx = 0; var by = 0; var best = -1f;
        // Coarse 16×16 tile means to keep this cheap.
        for (var ty = 0; ty < h; ty += 16)
        for (var tx = 0; tx < w; tx += 16)
        {
            float sum = 0; var count = 0;
            for (var y = ty; y < Math.Min(h, ty + 16); y++)
            for (var x = tx; x < Math.Min(w, tx + 16); x++)
            {
                sum += map[y * w + x]; count++;
            }

            var v = sum / Math.Max(1, count);
            if (centerWeighted)
            {
                var dx = (tx + 8f) / w - 0.5f;
                var dy = (ty + 8f) / h - 0.5f;
                // The weight is 1 at the image center and about 0.29 for a corner tile, where dx
                // and dy are near -0.5.
                v *= 1f - MathF.Min(1f, MathF.Sqrt(dx * dx + dy * dy));
            }

            if (v > best)
            {
                best = v;
                // Reports the tile center, clamped into the map for partial edge tiles.
                bx = Math.Min(w - 1, tx + 8);
                by = Math.Min(h - 1, ty + 8);
            }
        }

        return (bx, by, best);
    }
}
