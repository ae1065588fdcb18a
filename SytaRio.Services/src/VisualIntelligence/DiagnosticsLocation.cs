namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Where the opt-in upscale diagnostics of an image go: a <c>.sytario/diagnostics</c> folder in
/// the image's own folder, beside the program's other per-folder working files.
/// </summary>
internal static class DiagnosticsLocation
{
    /// <summary>
    /// Creates the folder when needed. Null when the source has no folder or the folder can't be
    /// created (read-only media, missing volume), so callers skip the diagnostics.
    /// </summary>
    public static string? EnsureFolderFor(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
            return null;

        string? sourceDirectory = Path.GetDirectoryName(Path.GetFullPath(sourcePath));
        if (string.IsNullOrEmpty(sourceDirectory) || !Directory.Exists(sourceDirectory))
            return null;

        string folder = Path.Combine(sourceDirectory, ".sytario", "diagnostics");
        try
        {
            Directory.CreateDirectory(folder);
            return folder;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
