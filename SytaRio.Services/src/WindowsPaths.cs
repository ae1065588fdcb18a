namespace SytaRio.Services;

/// <summary>
/// Path forms for the Win32 file API.
/// </summary>
internal static class WindowsPaths
{
    private const int MaxPath = 260;
    private const string ExtendedPrefix = @"\\?\";
    private const string ExtendedUncPrefix = @"\\?\UNC\";

    /// <summary>
    /// The extended-length form (<c>\\?\C:\...</c>, <c>\\?\UNC\server\share\...</c>) of a full path
    /// too long for the classic API; shorter paths, relative paths and paths already in a device
    /// form are returned as they are.
    /// </summary>
    internal static string ExtendedIfItHasTo(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Length < MaxPath - 12
            || path.StartsWith(ExtendedPrefix, StringComparison.Ordinal)
            || path.StartsWith(@"\\.\", StringComparison.Ordinal)
            || !Path.IsPathFullyQualified(path))
        {
            return path;
        }

        string full = Path.GetFullPath(path);
        return full.StartsWith(@"\\", StringComparison.Ordinal)
            ? ExtendedUncPrefix + full[2..]
            : ExtendedPrefix + full;
    }
}
