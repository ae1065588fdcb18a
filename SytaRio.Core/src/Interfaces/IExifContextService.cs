/*
 * Extracts EXIF context from one file path into a result.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IExifContextService
{
    Task<ExifContextResult> ExtractAsync(string filePath, CancellationToken ct = default);
}
