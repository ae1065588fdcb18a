namespace SytaRio.Core.Engine;

/// <summary>
/// The catalog folder is held by another engine session, so the requested work was not admitted.
/// </summary>
public sealed class EngineCatalogBusyException(string canonicalFolderPath, int? ownerProcessId = null, bool isWorkConflict = false)
    : IOException("The catalog is busy in another engine session.")
{
    /// <summary>The canonical path of the contested catalog folder.</summary>
    public string CanonicalFolderPath { get; } = canonicalFolderPath;

    /// <summary>The process holding the catalog, where known.</summary>
    public int? OwnerProcessId { get; } = ownerProcessId;

    /// <summary>Whether the refusal came from a conflicting work admission.</summary>
    public bool IsWorkConflict { get; } = isWorkConflict;
}

/// <summary>
/// The engine and its client do not speak a compatible protocol.
/// </summary>
public sealed class EngineCompatibilityException(string message) : IOException(message);
