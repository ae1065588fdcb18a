using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Strict explicitly enabled banned-word scanner.
/// It owns no queueing, persistence, provider or PE-consequence policy.
/// </summary>
public interface IBannedWordService
{
    /// <summary>
    /// Scans only when explicitly enabled; callers own any consequences of a match.
    /// </summary>
    Task<BannedWordScanResult> ScanAsync(
        BannedWordScanRequest request,
        CancellationToken ct = default);
}
