using SytaRio.Core.Models;
using SytaRio.Services.VisualIntelligence;

namespace SytaRio.Services.Watermark;

/// <summary>Paths of watermarked results.</summary>
internal static class WatermarkOutputNaming
{
    /// <summary>
    /// The source's name with the suffix, in the destination folder or, without one, beside the
    /// source: "a/cat.jpg" with "_wm" gives "a/cat_wm.jpg".
    /// </summary>
    public static string BuildResultPath(string sourcePath, WatermarkOutputOptions options)
    {
        string folder = options.DestinationFolder ?? Path.GetDirectoryName(sourcePath) ?? string.Empty;
        return Path.Combine(folder, Path.GetFileNameWithoutExtension(sourcePath) + options.Suffix + Path.GetExtension(sourcePath));
    }

    /// <summary>The first name, numbered from " (2)", that neither exists nor is reserved.</summary>
    public static string NextNonCollidingPath(string desiredPath, IReadOnlySet<string> reserved) =>
        UpscaleOutputNaming.NextNonCollidingPath(desiredPath, path => File.Exists(path) || reserved.Contains(path));
}
