using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Derives environmental-context fragments from a file's location and size
/// metadata alone — never by opening, reading, or analyzing the file's
/// contents — for the adulteration screen.
/// </summary>
public interface IFolderContextService
{
    /// <summary>
    /// Walks the file's path from its fully-resolved form (via
    /// <see cref="System.IO.Path.GetFullPath(string)"/>) to
    /// its volume root — no hard segment cap — emitting an
    /// <see cref="ContextFragmentKind.INDEPENDENT_PLATFORM"/> fragment per
    /// folder segment, and a single
    /// <see cref="ContextFragmentKind.TECHNICAL_METADATA"/> fragment for file
    /// size when present. Null when every source yields nothing.
    /// </summary>
    Task<IReadOnlyList<ContextFragment>?> ExtractAsync(string filePath, CancellationToken ct = default);
}
