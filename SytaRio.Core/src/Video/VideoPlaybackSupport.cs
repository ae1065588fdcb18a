/*
 * Maps video file extensions to MIME types and answers, for a path or a bare extension, whether it
 * is supported, which MIME type it has and whether a container note applies, plus a fixed
 * open-file dialog filter. Each lookup takes the input as the extension when it starts with a dot
 * and otherwise derives it with Path.GetExtension.
 */
using System.IO;

namespace SytaRio.Core.Video;

public sealed class VideoMetadataSnapshot
{
    public int Width { get; init; }

    public int Height { get; init; }

    public TimeSpan? Duration { get; init; }

    public double? FrameRate { get; init; }

    public string? ContainerName { get; init; }

    public string? VideoCodec { get; init; }

    public string? AudioCodec { get; init; }

    public long? BitRate { get; init; }

    public string? PixelFormat { get; init; }

    public int? Rotation { get; init; }
}

public static class VideoPlaybackSupport
{
    /// <summary>
    /// The case-insensitive comparer lets ".MP4" match ".mp4"; these keys are also what
    /// SupportedExtensions exposes, and .m4v shares the mp4 MIME type.
    /// </summary>
    private static readonly Dictionary<string, string> MimeTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".mp4"] = "video/mp4",
        [".mov"] = "video/quicktime",
        [".webm"] = "video/webm",
        [".mkv"] = "video/x-matroska",
        [".avi"] = "video/x-msvideo",
        [".m4v"] = "video/mp4"
    };

    /// <summary>
    /// Returns the dictionary's key collection directly, not a copy.
    /// </summary>
    public static IReadOnlyCollection<string> SupportedExtensions => MimeTypes.Keys;

    public static bool IsSupportedExtension(string? filePathOrExtension)
    {
        if (string.IsNullOrWhiteSpace(filePathOrExtension))
        {
            return false;
        }

        // Example: "clip.MOV" yields ".MOV", which matches; a bare "mp4" without a dot goes
        // through Path.GetExtension, yields an empty string and is reported unsupported.
        var extension = filePathOrExtension[0] == '.'
            ? filePathOrExtension
            : Path.GetExtension(filePathOrExtension);

        return MimeTypes.ContainsKey(extension);
    }

    public static bool TryGetMimeType(string? filePathOrExtension, out string mimeType)
    {
        mimeType = string.Empty;
        if (string.IsNullOrWhiteSpace(filePathOrExtension))
        {
            return false;
        }

        var extension = filePathOrExtension[0] == '.'
            ? filePathOrExtension
            : Path.GetExtension(filePathOrExtension);

        // Rejects blank values as well as unknown extensions, so mimeType is empty on every false
        // return.
        if (!MimeTypes.TryGetValue(extension, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        mimeType = value;
        return true;
    }

    public static string? GetCompatibilityWarning(string? filePathOrExtension)
    {
        if (string.IsNullOrWhiteSpace(filePathOrExtension))
        {
            return null;
        }

        var extension = filePathOrExtension[0] == '.'
            ? filePathOrExtension
            : Path.GetExtension(filePathOrExtension);

        // Lowercased here because the switch compares strings exactly, unlike the dictionary; only
        // .mov, .mkv and .avi get a note, and unknown extensions get null just like supported ones
        // without a note.
        return extension.ToLowerInvariant() switch
        {
            ".mov" or ".mkv" or ".avi" => "Playback uses the embedded VLC engine, so these containers usually work even when Windows cannot play them directly.",
            _ => null
        };
    }

    public static string GetOpenFileDialogFilter()
    {
        // Lists the six dictionary extensions by hand, so adding one to MimeTypes needs the same
        // change here.
        return "Video Files (*.mp4;*.mov;*.webm;*.mkv;*.avi;*.m4v)|*.mp4;*.mov;*.webm;*.mkv;*.avi;*.m4v|All Files (*.*)|*.*";
    }
}
