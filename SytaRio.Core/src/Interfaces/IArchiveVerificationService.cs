using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Verifies settled .cimg archives against the on-disk active images under a catalog
/// folder. Reports problems only -- no database writes, no filesystem modification.
/// </summary>
public interface IArchiveVerificationService
{
    /// <summary>
    /// Read-only pass over one catalog folder; progress is optional and the report lists problems
    /// found.
    /// </summary>
    Task<ArchiveVerificationReport> VerifyAsync(
        string catalogFolderPath,
        IProgress<ArchiveVerificationProgress>? progress = null,
        CancellationToken ct = default);
}
