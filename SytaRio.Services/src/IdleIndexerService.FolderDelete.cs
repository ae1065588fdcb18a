/*
 * Decides whether a folder is due for maintenance, and stops folder-scoped indexing work before
 * that folder is deleted. IsMaintenanceDueAsync looks up the folder's saved state and compares the
 * time since its last maintenance with an interval, which is shorter for manual triggers.
 * StopWorkForFolderDeleteAsync reads the current work under _stateLock, then outside the lock asks
 * the catalog scan to stop, cancels the work token and waits for the work task to finish.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using SytaRio.Astro;
using SytaRio.AI.Abstractions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// Process-wide idle indexing scheduler.
/// It schedules catalog IO, visual fingerprints, captions and semantic chunk embeddings.
/// </summary>
public sealed partial class IdleIndexerService : IIdleIndexerService, IDisposable
{
    private async Task<bool> IsMaintenanceDueAsync(string folderPath, string trigger, CancellationToken ct)
    {
        var states = await LoadStatesAsync(ct);
        // Paths are matched case-insensitively, and a folder with no saved state or no recorded
        // maintenance time counts as due.
        var state = states.FirstOrDefault(s => string.Equals(s.FolderPath, folderPath, StringComparison.OrdinalIgnoreCase));
        if (state?.LastMaintenanceUtc is null)
        {
            return true;
        }

        var interval = MaintenanceInterval;
        if (IsManualTrigger(trigger))
        {
            // Manual triggers use one hour instead of MaintenanceInterval, so maintenance done 90
            // minutes ago is due again on a manual trigger.
            interval = TimeSpan.FromHours(1);
        }

        return DateTime.UtcNow - state.LastMaintenanceUtc.Value >= interval;
    }

    public async Task StopWorkForFolderDeleteAsync(string folderPath, CancellationToken ct)
    {
        var deleteRoot = NormalizePath(folderPath);
        if (string.IsNullOrWhiteSpace(deleteRoot))
        {
            return;
        }

        Task? workCompletion = null;
        CancellationTokenSource? workCts = null;
        CatalogService? catalogService = null;
        string? currentPath;
        string? searchRebuildPath;
        IdleIndexerWorkKind currentWork;

        lock (_stateLock)
        {
            currentPath = _currentFolderPath;
            searchRebuildPath = _currentSearchRebuildCatalogPath;
            currentWork = _currentWorkKind;
            // Work counts as affected when its path equals the delete root or lies below it; if
            // neither path matches, the method returns without cancelling anything.
            var affectsCurrentWork = IsSameOrDescendantPath(currentPath, deleteRoot);
            var affectsSearchRebuild = IsSameOrDescendantPath(searchRebuildPath, deleteRoot);
            if (!affectsCurrentWork && !affectsSearchRebuild)
            {
                return;
            }

            workCompletion = _currentWorkCompletion.Task;
            workCts = _currentWorkCts;
            catalogService = _currentCatalogService;
        }

        await WriteLogAsync($"Folder delete requested stop: deleteRoot={deleteRoot}, currentWork={currentWork}, currentPath={currentPath}, searchRebuildPath={searchRebuildPath}");
        _logger.LogInformation(
            "[IDLE-INDEXER] Cancelling folder-scoped work before delete. DeleteRoot={DeleteRoot}; CurrentWork={CurrentWork}; CurrentPath={CurrentPath}; SearchRebuildPath={SearchRebuildPath}",
            deleteRoot, currentWork, currentPath, searchRebuildPath);

        try
        {
            catalogService?.RequestGracefulStop();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[IDLE-INDEXER] Could not request catalog scan stop for {FolderPath}", deleteRoot);
        }

        try
        {
            // The token source may already be disposed when the work has ended, so that exception
            // is ignored.
            workCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        if (workCompletion != null)
        {
            // The caller resumes only after the work has finished; ct cancels only this wait.
            await workCompletion.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sequential layout keeps the two fields in declared order in memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint CbSize;
        public uint DwTime;
    }
}
