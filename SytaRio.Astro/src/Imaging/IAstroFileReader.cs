using System.Threading;
using SytaRio.Core.Models;

namespace SytaRio.Astro.Imaging;

/// <summary>
/// Boundary over a format-specific reader. DNG/TIFF and FITS implementations subset their format
/// privately and return only this normalised description. A reader recognises a format from its
/// content and fails closed.
/// </summary>
public interface IAstroFileReader
{
    /// <summary>
    /// This answers from file content, under the same fail-closed rule as the other members.
    /// </summary>
    bool CanOpen(string filePath);

    /// <summary>
    /// Immutable geometry seed for an unsaved frame, or the null object when nothing can be
    /// proved.
    /// </summary>
    AstroFrameGeometry TryReadGeometry(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Astro container metadata read from the canonical file without demosaicking, or null when
    /// the file is not an astro-recognised container or parsing fails closed.
    /// </summary>
    AstroFrameMetadata? TryReadMetadata(
        string filePath,
        CancellationToken ct = default);

    /// <summary>
    /// The returned source is IDisposable, and the caller owns it and must dispose it.
    /// </summary>
    IAstroFrameSource Open(string filePath, CancellationToken ct = default);
}
