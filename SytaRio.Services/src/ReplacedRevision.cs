namespace SytaRio.Services;

/// <summary>
/// The revision of the target a write is about to destroy: a copy taken before the
/// write, and what was measured of that copy.
/// </summary>
internal readonly record struct ReplacedRevision(
    string TargetPath,
    string CopyPath,
    long Size,
    string Sha256,
    bool WasHidden,
    StandInFiles.FileProtections Protections);
