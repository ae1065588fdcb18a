/*
 * Writes EXIF data described by a request and returns the write result.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IExifWriterService
{
    Task<ExifWriteResult> WriteAsync(ExifWriteRequest request, CancellationToken ct = default);
}
