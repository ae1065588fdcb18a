/*
 * Sorts files by extension into image, camera raw, FITS astronomy and video groups, and recognises
 * the scratch and backup extensions used during safe writes. Each image check passes its input
 * through NormalizeExtension, which accepts a bare extension or a full path, then looks it up in a
 * case-insensitive set. Video checks are handed to VideoPlaybackSupport. The Path methods only
 * forward to the matching Extension methods.
 */
using System.Linq;
using SytaRio.Core.Video;

namespace SytaRio.Core.Models;

public static class MediaFileSupport
{
    public const string SafeWriteScratchExtension = ".icwrite";
    public const string SafeWriteBackupExtension = ".icbak";

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".tiff", ".tif", ".heic", ".heif", ".avif"
    };

    private static readonly HashSet<string> RawExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".nef", ".cr2", ".cr3", ".arw", ".dng", ".orf", ".rw2", ".raf"
    };

    private static readonly HashSet<string> AstroExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".fits", ".fit", ".fts"
    };

    /// <summary>
    /// Static fields initialize in declaration order, so this combined set must stay below the
    /// three sets it copies; declared above them it would read nulls and fail at type load.
    /// </summary>
    private static readonly HashSet<string> ImageAndRawExtensions = new(
        ImageExtensions
            .Concat(RawExtensions)
            .Concat(AstroExtensions),
        StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyCollection<string> SupportedImageExtensions => ImageExtensions;
    public static IReadOnlyCollection<string> SupportedRawExtensions => RawExtensions;
    public static IReadOnlyCollection<string> SupportedAstroExtensions => AstroExtensions;
    public static IReadOnlyCollection<string> SupportedImageAndRawExtensions => ImageAndRawExtensions;
    /// <summary>
    /// Video extensions come from VideoPlaybackSupport and are not part of the previewable image
    /// set.
    /// </summary>
    public static IReadOnlyCollection<string> SupportedVideoExtensions => VideoPlaybackSupport.SupportedExtensions;

    public static bool IsRawExtension(string? filePathOrExtension)
        => RawExtensions.Contains(NormalizeExtension(filePathOrExtension));

    public static bool IsAstroExtension(string? filePathOrExtension)
        => AstroExtensions.Contains(NormalizeExtension(filePathOrExtension));

    public static bool IsPreviewableImageExtension(string? filePathOrExtension)
        => ImageAndRawExtensions.Contains(NormalizeExtension(filePathOrExtension));

    public static bool IsVideoExtension(string? filePathOrExtension)
        => VideoPlaybackSupport.IsSupportedExtension(filePathOrExtension);

    /// <summary>
    /// True for any image, raw or FITS extension, or any extension VideoPlaybackSupport accepts.
    /// </summary>
    public static bool IsTrackedMediaExtension(string? filePathOrExtension)
        => IsPreviewableImageExtension(filePathOrExtension) || IsVideoExtension(filePathOrExtension);

    public static bool IsRawPath(string? filePath)
        => IsRawExtension(filePath);

    public static bool IsAstroPath(string? filePath)
        => IsAstroExtension(filePath);

    /// <summary>
    /// Accepts both raw camera and FITS files, so ".cr2" and ".fits" are both astro frames.
    /// </summary>
    public static bool IsAstroFramePath(string? filePath)
        => IsRawExtension(filePath) || IsAstroExtension(filePath);

    public static bool IsPreviewableImagePath(string? filePath)
        => IsPreviewableImageExtension(filePath);

    public static bool IsVideoPath(string? filePath)
        => IsVideoExtension(filePath);

    public static bool IsTrackedMediaPath(string? filePath)
        => IsTrackedMediaExtension(filePath);

    /// <summary>
    /// Ordinal comparison is enough because NormalizeExtension lowercases; "photo.jpg.ICWRITE"
    /// yields ".icwrite" and matches.
    /// </summary>
    public static bool IsSafeWriteScratchPath(string? filePath)
    {
        var extension = NormalizeExtension(filePath);
        return string.Equals(extension, SafeWriteScratchExtension, StringComparison.Ordinal) ||
               string.Equals(extension, SafeWriteBackupExtension, StringComparison.Ordinal);
    }

    /// <summary>
    /// Input starting with '.' is taken whole as the extension, otherwise Path.GetExtension takes
    /// the last dotted part, so "D:\shots\IMG.NEF" gives ".nef". Null or whitespace gives empty,
    /// and a bare "jpg" without a dot also gives empty, which no set contains.
    /// </summary>
    private static string NormalizeExtension(string? filePathOrExtension)
    {
        if (string.IsNullOrWhiteSpace(filePathOrExtension))
        {
            return string.Empty;
        }

        var extension = filePathOrExtension[0] == '.'
            ? filePathOrExtension
            : Path.GetExtension(filePathOrExtension);
        // Trimming and lowercasing make " .JPG " match ".jpg"; the ?? fallback keeps the result
        // non-null.
        return extension?.Trim().ToLowerInvariant() ?? string.Empty;
    }
}
