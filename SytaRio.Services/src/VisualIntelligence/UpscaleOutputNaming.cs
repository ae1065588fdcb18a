/*
 * Works out where an upscaled image is written and which files may be upscaled. BuildResultPath
 * inserts a fixed suffix before the extension, and NextNonCollidingPath then numbers the name
 * until the exists check reports it free. Extension checks ignore case. UpscaleProgress carries a
 * phase and progress counts as init-only values.
 */
namespace SytaRio.Services.VisualIntelligence;

using System.IO;

public static class UpscaleOutputNaming
{
    public const string Suffix = "_upscale_x4";

    private static readonly string[] JpegExtensions = { ".jpg", ".jpeg" };
    private static readonly string[] UpscalableExtensions =
        { ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif" };

    public static bool IsJpeg(string path) => HasExtension(path, JpegExtensions);

    public static bool IsUpscalable(string path) => HasExtension(path, UpscalableExtensions);

    /// <summary>
    /// Path.GetExtension gives an empty string for names without an extension, which matches no
    /// entry, and ".JPEG" matches ".jpeg".
    /// </summary>
    private static bool HasExtension(string path, string[] extensions)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var extension = Path.GetExtension(path);
        foreach (var candidate in extensions)
        {
            if (string.Equals(extension, candidate, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// For example, photos/cat.JPG becomes photos/cat_upscale_x4.JPG, and a bare file name yields a
    /// bare result name.
    /// </summary>
    public static string BuildResultPath(string sourcePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);

        var directory = Path.GetDirectoryName(sourcePath) ?? string.Empty;
        var fileName = Path.GetFileNameWithoutExtension(sourcePath);
        var extension = Path.GetExtension(sourcePath);   // preserved exactly

        var resultName = fileName + Suffix + extension;
        return Path.Combine(directory, resultName);
    }

    /// <summary>
    /// The desired path is returned as is when it is free. Otherwise numbering starts at 2, so
    /// photos/cat_upscale_x4.JPG becomes photos/cat_upscale_x4 (2).JPG, then (3), and so on. exists
    /// defaults to File.Exists and can be replaced by the caller.
    /// </summary>
    public static string NextNonCollidingPath(
        string desiredPath,
        Func<string, bool>? exists = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(desiredPath);

        exists ??= File.Exists;

        if (!exists(desiredPath))
        {
            return desiredPath;
        }

        var directory = Path.GetDirectoryName(desiredPath) ?? string.Empty;
        var nameNoExt = Path.GetFileNameWithoutExtension(desiredPath);
        var extension = Path.GetExtension(desiredPath);

        for (var counter = 2; counter < int.MaxValue; counter++)
        {
            var candidateName = $"{nameNoExt} ({counter}){extension}";
            var candidatePath = Path.Combine(directory, candidateName);

            if (!exists(candidatePath))
            {
                return candidatePath;
            }
        }

        throw new InvalidOperationException(
            $"Could not find a free file name for '{desiredPath}'.");
    }
}

public sealed class UpscaleProgress
{
    public UpscalePhase Phase { get; init; }
    public string CurrentFile { get; init; }
    public long DownloadedBytes { get; init; }
    public long? TotalBytes { get; init; }
    public int Completed { get; init; }
    public int Total { get; init; }
}
