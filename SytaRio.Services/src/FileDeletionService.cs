/*
 * Deletes a batch of files, each with its sidecars, through the shell, and reports for each path
 * whether the file is gone. Blank paths are dropped and duplicates merged case-insensitively
 * before catalog work access is taken on all targets. When an operation gate is supplied, one
 * journal scope is opened, each path claims a lease on it and records skipped, applied or failed,
 * and the scope is completed and disposed in a finally block. If the journal cannot be opened or
 * completed, that is logged and the deletion still goes ahead.
 */
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services;

/// <summary>
/// Deletes user files through the shell so they go to the Recycle Bin by
/// default. A file is reported as deleted only when it is actually gone -
/// a file that is still there afterwards produces a failure, not a silent
/// success.
/// </summary>
public sealed class FileDeletionService : IFileDeletionService
{
    private readonly ILogger<FileDeletionService> _logger;
    /// <summary>
    /// Optional: when null, no scope is opened and no leases are claimed, so deletions run
    /// unjournaled.
    /// </summary>
    private readonly IOperationGate? _operationGate;

    public FileDeletionService(
        ILogger<FileDeletionService> logger,
        IOperationGate? operationGate = null)
    {
        _logger = logger;
        _operationGate = operationGate;
    }

    /// <inheritdoc />
    public bool CanRecycle(IReadOnlyList<string> filePaths)
    {
        ArgumentNullException.ThrowIfNull(filePaths);

        var candidates = filePaths.Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
        if (candidates.Count == 0)
            return false;

        // True only when every primary path and every sidecar can be recycled; an all-blank list
        // returns false before All can give its vacuous true.
        return candidates.SelectMany(EnumerateDeletionPaths).All(ShellFileOperations.CanRecycle);
    }

    public async Task<FileDeletionResult> DeleteFilesAsync(
        IReadOnlyList<string> filePaths,
        bool permanent,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filePaths);

        // Case-insensitive, so "A.jpg" and "a.jpg" are one target, deleted once under the first
        // spelling seen.
        var targets = filePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (targets.Count == 0)
        {
            return new FileDeletionResult
            {
                DeletedPaths = Array.Empty<string>(),
                FailedPaths = Array.Empty<string>(),
            };
        }

        await using var access =
            await CatalogWorkAccess.AcquireFilesAsync(targets, ct).ConfigureAwait(false);

        var deleted = new List<string>(targets.Count);
        var failed = new List<string>();
        string? firstError = null;

        // The scope is rooted at the first target's directory alone, and targets in other folders
        // still go through that one scope; a null or blank root makes TryBeginAsync return null.
        var scopeRoot = Path.GetDirectoryName(targets[0]);
        var scope = await TryBeginAsync(
            scopeRoot,
            FileDeletionOperationPlan.ForFiles(targets, permanent, scopeRoot!),
            ct).ConfigureAwait(false);
        try
        {
            foreach (var filePath in targets)
            {
                ct.ThrowIfCancellationRequested();

                var lease = scope is null
                    ? null
                    : await scope.ClaimForPathAsync(filePath, ct).ConfigureAwait(false);

                // A file that is already missing counts as neither deleted nor failed; it is only
                // marked skipped on its lease.
                if (!File.Exists(filePath))
                {
                    if (lease is not null)
                        await lease.SkippedAsync("The file was already gone.", ct).ConfigureAwait(false);
                    continue;
                }

                try
                {
                    // If any Delete throws, the remaining sidecars are not attempted and the path
                    // is reported as failed.
                    foreach (var candidatePath in EnumerateDeletionPaths(filePath))
                        ShellFileOperations.Delete(candidatePath, permanent);

                    // Only the primary file is checked afterwards, so a sidecar left behind does
                    // not fail the path.
                    if (File.Exists(filePath))
                        throw new IOException($"'{filePath}' could not be removed.");

                    deleted.Add(filePath);
                    if (lease is not null)
                        await lease.AppliedAsync(ct).ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    _logger.LogWarning(error, "Failed to delete '{FilePath}'.", filePath);
                    failed.Add(filePath);
                    // Only the first error message is kept for the result; later ones reach the
                    // log alone.
                    firstError ??= error.Message;
                    if (lease is not null)
                        await lease.FailedAsync(error.Message).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            // Runs on cancellation and errors too, so an opened scope is always completed and
            // disposed.
            await CompleteAsync(scope).ConfigureAwait(false);
        }

        return new FileDeletionResult
        {
            DeletedPaths = deleted,
            FailedPaths = failed,
            FirstError = firstError,
        };
    }

    /// <summary>
    /// The primary file first, then its sidecars.
    /// </summary>
    internal static IEnumerable<string> EnumerateDeletionPaths(string primaryPath)
    {
        if (string.IsNullOrWhiteSpace(primaryPath))
            yield break;

        // The primary comes first, so the deletion loop removes it before any sidecar.
        yield return primaryPath;
        foreach (var sidecar in SidecarLocator.FindAll(primaryPath))
            yield return sidecar.Path;
    }

    private async Task<IOperationScope?> TryBeginAsync(
        string? scopeRoot, OperationPlan plan, CancellationToken ct)
    {
        if (_operationGate is null || string.IsNullOrWhiteSpace(scopeRoot))
            return null;

        try
        {
            return await _operationGate.BeginAsync(scopeRoot, plan, ct).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            _logger.LogWarning(
                error,
                "Could not open an operation for this deletion; it proceeds unjournaled.");
            return null;
        }
    }

    private async Task CompleteAsync(IOperationScope? scope)
    {
        if (scope is null)
            return;
        try
        {
            await scope.CompleteAsync().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            _logger.LogWarning(
                error, "Could not complete the deletion operation in the journal.");
        }
        finally
        {
            // Disposal runs even when completing the journal throws.
            await scope.DisposeAsync().ConfigureAwait(false);
        }
    }
}
