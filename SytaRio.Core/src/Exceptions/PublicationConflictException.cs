namespace SytaRio.Core.Exceptions;

/// <summary>
/// An add-new write met a file already standing at the target path. Publishing never replaces silently:
/// the caller must decide whether to overwrite explicitly.
/// </summary>
public sealed class NameAlreadyTakenException(string targetPath, Exception? inner = null)
    : IOException($"'{targetPath}' is already taken, so nothing was written.", inner)
{
    /// <summary>The contested target path.</summary>
    public string TargetPath { get; } = targetPath;
}

/// <summary>
/// The move that publishes an edit FAILED. Unlike a refused move, which says nothing was written, a
/// failed move cannot say whether the target was replaced, and the message states so plainly.
/// </summary>
public sealed class PublicationMoveException(string targetPath, Exception failure)
    : Exception($"The move that publishes '{targetPath}' failed: {failure.Message} Whether the file was replaced is not known.", failure)
{
    /// <summary>The target the publication named.</summary>
    public string TargetPath { get; } = targetPath;
}

/// <summary>
/// The move that publishes an edit was REFUSED because its source and target are on different volumes.
/// Renaming cannot cross a filesystem boundary: where the engine relies on the move for atomicity, a
/// cross-device resolution must be a copy-then-delete that trades the atomic swap away, so it refuses.
/// This arises by construction only where the staging directory has been placed outside the target's
/// volume; nothing was written.
/// </summary>
public sealed class PublicationCannotRenameAcrossDevicesException(string stagedPath, string targetPath)
    : Exception(
        $"'{stagedPath}' and '{targetPath}' are not on one filesystem, so publishing by rename was refused. " +
        "Nothing was written.")
{
    /// <summary>The staged file whose move was refused.</summary>
    public string StagedPath { get; } = stagedPath;

    /// <summary>The target whose publication was refused.</summary>
    public string TargetPath { get; } = targetPath;
}

/// <summary>
/// Publication stopped before any content change because the target no longer matches the state the edit
/// was composed against. The de-facto specified outcome is that the operation FAILS with an explicit
/// conflict; silently replacing a file another program moved on would lose that program's work.
/// </summary>
public sealed class PublicationConflictException : Exception
{
    /// <summary>Publication stopped before anything was written.</summary>
    public PublicationConflictException(string targetPath, string? expectedSha256, string? observedSha256)
        : base(BuildMessage(targetPath, expectedSha256, observedSha256))
    {
        TargetPath = targetPath;
        ExpectedSha256 = expectedSha256;
        ObservedSha256 = observedSha256;
    }

    /// <summary>
    /// Publication STOPPED because it could not be carried out - the freshness title could not be made
    /// readable, or the staged content could not be read back. The alternative was publishing a rewrite
    /// that deletes the preserved title, or publishing a file whose content does not carry the reviewed
    /// edit; neither is acceptable, so nothing was published. The target was left untouched.
    /// </summary>
    public PublicationConflictException(string targetPath, string? expectedSha256, Exception failure)
        : base($"The publication of '{targetPath}' stopped before anything was written: {failure.Message}", failure)
    {
        // This constructor records no hash observed at the target, so ObservedSha256 is null here.
        // InnerException tells this case apart from a target that was simply absent.
        TargetPath = targetPath;
        ExpectedSha256 = expectedSha256;
        ObservedSha256 = null;
    }

    /// <summary>The path whose publication stopped.</summary>
    public string TargetPath { get; }

    /// <summary>
    /// The SHA-256 of the content the edit was composed against. <c>null</c> where a file was expected
    /// NOT to exist - an add-new that some other program has created since.
    /// </summary>
    public string? ExpectedSha256 { get; }

    /// <summary>The SHA-256 actually standing at the target, or <c>null</c> where none is there.</summary>
    public string? ObservedSha256 { get; }

    /// <summary>
    /// Expected is checked first. An add-new conflict therefore gets the "expected not to exist"
    /// text whatever was observed.
    /// </summary>
    private static string BuildMessage(string targetPath, string? expected, string? observed)
    {
        if (expected is null)
        {
            return $"'{targetPath}' was expected not to exist, but a file is there now. Nothing was written.";
        }

        // A revision was expected, but nothing stands at the target now. It was moved or deleted
        // since the edit was composed.
        if (observed is null)
        {
            return $"'{targetPath}' was expected to hold the revision this edit was composed against, but it is no longer there. Nothing was written.";
        }

        // Both hashes are present. The message quotes neither, and the values stay available on
        // ExpectedSha256 and ObservedSha256.
        return $"'{targetPath}' has changed since this edit was composed against it. Nothing was written; reload the file and edit again.";
    }
}
