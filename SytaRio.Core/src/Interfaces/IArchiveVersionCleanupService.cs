using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Archive-version maintenance (storage-follows-catalog): measures the sibling version
/// pool and the undo history inside .cimg archives, owns the undo-retention byte budget,
/// performs explicit full clears and the startup orphan sweep. Every mutation is
/// crash-safe and leaves only Shadow Vault backups behind.
/// </summary>
public interface IArchiveVersionCleanupService
{
    /// <summary>
    /// Measures the sibling version pool and undo history size without changing anything.
    /// </summary>
    Task<ArchiveVersionSpace> MeasureAsync(string catalogFolderPath, CancellationToken ct = default);
    Task<long> GetUndoHistoryBudgetAsync(string catalogFolderPath, CancellationToken ct = default);
    /// <summary>
    /// Budget is in bytes and is owned per catalog folder.
    /// </summary>
    Task SetUndoHistoryBudgetAsync(string catalogFolderPath, long bytes, CancellationToken ct = default);
    /// <summary>
    /// Full explicit clear; leaves only Shadow Vault backups.
    /// </summary>
    Task<ArchiveVersionClearResult> ClearAsync(string catalogFolderPath, CancellationToken ct = default);
    /// <summary>
    /// Startup sweep for version files with no owning archive.
    /// </summary>
    Task<ArchiveVersionSweepResult> SweepOrphanedVersionsAsync(string catalogFolderPath, CancellationToken ct = default);
}
