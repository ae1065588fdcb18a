/*
 * Derives context fragments from a file path.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IFileNameContextService
{
    Task<IReadOnlyList<ContextFragment>> ExtractAsync(string filePath, CancellationToken ct = default);
}
