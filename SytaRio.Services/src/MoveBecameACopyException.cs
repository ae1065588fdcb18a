namespace SytaRio.Services;

/// <summary>
/// Thrown when a move left the source file in place, so that the move behaved like a copy.
/// </summary>
internal sealed class MoveBecameACopyException : System.IO.IOException
{
    /// <summary>
    /// The message is fixed when the exception is built. SourcePath, TargetPath and Reason keep the
    /// raw parts so callers need not parse it. Because it derives from IOException, existing
    /// IOException handlers also catch it.
    /// </summary>
    public MoveBecameACopyException(
        string sourcePath,
        string targetPath,
        string reason,
        System.Exception? cause = null)
        : base(BuildTheSentence(sourcePath, targetPath, reason), cause)
    {
        SourcePath = sourcePath;
        TargetPath = targetPath;
        Reason = reason;
    }

    public string SourcePath { get; }
    public string TargetPath { get; }
    public string Reason { get; }

    private static string BuildTheSentence(string sourcePath, string targetPath, string reason) =>
        $"'{sourcePath}' was copied to '{targetPath}' and the move became a copy: {reason} " +
        "Check both before removing anything.";
}
