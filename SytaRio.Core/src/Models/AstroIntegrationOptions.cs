namespace SytaRio.Core.Models;

public enum AstroStackMethod
{
    Average,
    Median,
    SigmaClip,
    MinimumMaximum
}

public enum AstroSkyColour
{
    Preserve,
    Remove,
    CoolNight
}

public enum AstroSkyLevel
{
    Standard,
    Darker,
    NearBlack
}

[Flags]
public enum AstroOutputFormats
{
    Xisf = 4,
    Fits = 1,
    Tiff = 2,
    Both = Fits | Tiff
}

// User choices for one run.
//
// These are deliberately case-level choices, not application settings.
// Defaults: sigma clipping at 3.0, frame weights on, camera white balance
// on, light-pollution removal off, both output formats.
public sealed record AstroIntegrationOptions
{
    public AstroStackMethod Method { get; init; } = AstroStackMethod.SigmaClip;

    public double ClipSigma { get; init; } = 3.0;

    public bool UseFrameWeights { get; init; } = true;

    public bool ApplyCameraWhiteBalance { get; init; } = true;

    public AstroSkyColour SkyColour { get; init; } = AstroSkyColour.Preserve;

    public bool RemoveLightPollution { get; init; }

    // Clamped to 0-100. The old Darker and Near-black levels were 75 and 100.
    public int SkySuppression
    {
        get => _skySuppression;
        // Out-of-range input is pulled in rather than rejected: 150 stores 100, and -20 stores 0.
        init => _skySuppression = Math.Clamp(value, 0, 100);
    }

    private readonly int _skySuppression;

    // Reading an older snapshot uses this property's setter, so it keeps
    // working; saving never writes it, since it always reads null.
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public AstroSkyLevel? SkyLevel
    {
        get => null;
        init
        {
            // This only fills an unset level, so a nonzero SkySuppression assigned earlier wins,
            // and one assigned later overwrites this. Standard maps to 0.
            if (value is { } level && _skySuppression == 0)
                _skySuppression = level switch
                {
                    AstroSkyLevel.Darker => 75,
                    AstroSkyLevel.NearBlack => 100,
                    _ => 0
                };
        }
    }

    public int StarTightening
    {
        get => _starTightening;
        init => _starTightening = Math.Clamp(value, 0, 100);
    }

    private readonly int _starTightening;

    public bool RemoveSatelliteTrails { get; init; }

    // Clamped to its 0-1 domain; a non-finite value becomes 0.
    public double MaximumEccentricity
    {
        get => _maximumEccentricity;
        init => _maximumEccentricity = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;
    }

    private readonly double _maximumEccentricity;

    public int ColourBoost
    {
        get => _colourBoost;
        // This allows up to 300, unlike the 0-100 ranges above, so 450 stores 300.
        init => _colourBoost = Math.Clamp(value, 0, 300);
    }

    private readonly int _colourBoost;

    public bool CurvedBackground { get; init; }

    public bool RemoveVignetting { get; init; }

    public bool UseAiWeighting { get; init; } = true;

    public bool ExcludeRejectedFrames { get; init; }

    public AstroOutputFormats Formats { get; init; } = AstroOutputFormats.Both;

    public int MinimumFramesToStack { get; init; } = 2;

    /// <summary>
    /// 1 GiB, which is 1,073,741,824 bytes.
    /// </summary>
    public long MemoryBudgetBytes { get; init; } = 1024L * 1024 * 1024;

    public bool WriteRejectionMap { get; init; }

    public string ScratchDirectory { get; init; } = string.Empty;

    /// <summary>
    /// The L keeps the product in long, since 2048 * 1024 * 1024 is 2^31, one past int.MaxValue.
    /// </summary>
    public long ScratchHeadroomBytes { get; init; } = 2048L * 1024 * 1024;

    /// <summary>
    /// This is one shared instance. A with expression copies it, so variations leave it untouched.
    /// </summary>
    public static AstroIntegrationOptions Default { get; } = new();
}
