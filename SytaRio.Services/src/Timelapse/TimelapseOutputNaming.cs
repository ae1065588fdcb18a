using SytaRio.Services.VisualIntelligence;

namespace SytaRio.Services.Timelapse;

/// <summary>
/// Paths for timelapse output – one definition of the naming contract for every caller.
/// </summary>
public static class TimelapseOutputNaming
{
    /// <summary>The suffix a finished timelapse's name carries beside its first frame.</summary>
    public const string Suffix = "_timelapse";

    /// <summary>The only container this writes – MP4.</summary>
    public const string Extension = ".mp4";

    /// <summary>
    /// The path a finished timelapse lands at: its first frame's name in that frame's folder,
    /// with the suffix.
    /// </summary>
    public static string BuildResultPath(string firstFramePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(firstFramePath);
        // A bare file name has an empty folder, so the result is a relative path.
        var folder = Path.GetDirectoryName(firstFramePath) ?? string.Empty;
        // Only the last extension is dropped: "a.b.jpg" becomes "a.b_timelapse.mp4".
        var name = Path.GetFileNameWithoutExtension(firstFramePath) + Suffix + Extension;
        return Path.Combine(folder, name);
    }

    /// <summary>
    /// The first free name for the desired path, so a second run beside an existing result never
    /// overwrites it.
    /// </summary>
    public static string NextNonCollidingPath(string desiredPath, Func<string, bool>? exists = null) =>
        UpscaleOutputNaming.NextNonCollidingPath(desiredPath, exists);
}
