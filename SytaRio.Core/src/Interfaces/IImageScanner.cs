using System.Collections.Generic;
using System.Threading;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Enumerates candidate image files beneath a folder.
/// </summary>
public interface IImageScanner
{
    /// <summary>
    /// Yields paths lazily as they are found; cancellation stops enumeration.
    /// </summary>
    IAsyncEnumerable<string> ScanDirectoryAsync(string path, CancellationToken ct = default);
    /// <summary>
    /// Decides by path alone whether a file is treated as a supported image.
    /// </summary>
    bool IsSupportedImage(string filePath);
}
