namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Builds per-pixel weights for a tile so that overlapping tiles accumulate into a seamless,
/// fully-covered assembly. Weights fall off smoothly across the overlap band only on interior edges
/// (edges that touch the real image border keep full weight). The weights for one tile are separable:
/// <c>weight(x, y) = WX(x) * WY(y)</c>.
/// </summary>
public static class TileWeighting
{
    /// <summary>
    /// Per-pixel weight for a tile of <paramref name="width"/> × <paramref name="height"/>.
    /// Smoothstep or cosine ramps run along the inner <paramref name="blendWindow"/> pixels of each axis except where
    /// the flag is true (tile touches the source border on that side — full weight is kept so no
    /// darkening of the real image edge occurs).
    /// </summary>
    public static float[] Build(
        int width,
        int height,
        int blendWindow,
        bool leftBorder,
        bool rightBorder,
        bool topBorder,
        bool bottomBorder,
        BlendWindowKind kind)
    {
        // Each axis is built once and reused per row, so a tile costs width + height ramp
        // evaluations rather than width × height.
        float[] wx = Axis(width, blendWindow, leftBorder, rightBorder, kind);
        float[] wy = Axis(height, blendWindow, topBorder, bottomBorder, kind);
        var w = new float[width * height];
        for (int y = 0; y < height; y++)
        {
            float ry = wy[y];
            int row = y * width;
            for (int x = 0; x < width; x++)
                w[row + x] = wx[x] * ry;
        }
        return w;
    }

    private static float[] Axis(int size, int blend, bool startBorder, bool endBorder, BlendWindowKind kind)
    {
        // Clamping to half the size stops the start and end ramps from crossing; a 10-pixel axis
        // asked for a 16-pixel blend gets 5.
        blend = Math.Clamp(blend, 0, size / 2);
        var v = new float[size];
        for (int i = 0; i < size; i++)
        {
            float w = 1f;
            if (!startBorder && blend > 0 && i < blend)
                w = MathF.Min(w, Ramp((i + 0.5f) / blend, kind));
            // Min rather than product, so where both ramps apply the pixel takes the lower weight
            // instead of being darkened twice.
            if (!endBorder && blend > 0 && i >= size - blend)
                w = MathF.Min(w, Ramp((size - i - 0.5f) / blend, kind));
            v[i] = MathF.Max(w, 1f / 10_000f); // keep a tiny floor so divide-normalize never hits 0/0
        }
        return v;
    }

    /// <summary>Falloff shape in [0, 1] given a progress value t in [0, 1].</summary>
    private static float Ramp(float t, BlendWindowKind kind)
    {
        // Clamped so inputs that fall outside [0, 1] still stay inside both curves' valid range.
        t = t < 0 ? 0 : t > 1 ? 1 : t;
        return kind switch
        {
            BlendWindowKind.Smoothstep => t * t * (3f - 2f * t),
            _ => 0.5f * (1f - MathF.Cos(MathF.PI * t)),
        };
    }
}
