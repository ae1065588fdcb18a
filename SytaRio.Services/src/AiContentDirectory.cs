namespace SytaRio.Services;

/// <summary>
/// Finds the folders of AI content that ship with the program (AiPrompts, AiContext, AiModels).
/// They sit next to the executable; when the program runs from a build tree the folder is looked
/// for in the Services project folder above it. When none exists the folder next to the
/// executable is returned, so callers that write into it create it there.
/// </summary>
public static class AiContentDirectory
{
    private const string ServicesProjectFolderName = "SytaRio.Services";
    private const int MaxAncestorDepth = 6;

    public static string Resolve(string directoryName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryName);

        var baseDirectory = AppContext.BaseDirectory;
        var current = new DirectoryInfo(baseDirectory);
        for (var depth = 0; depth < MaxAncestorDepth && current is not null; depth++, current = current.Parent)
        {
            foreach (var candidate in new[]
                     {
                         Path.Combine(current.FullName, directoryName),
                         Path.Combine(current.FullName, ServicesProjectFolderName, directoryName)
                     })
            {
                if (Directory.Exists(candidate))
                    return candidate;
            }
        }

        return Path.Combine(baseDirectory, directoryName);
    }
}
