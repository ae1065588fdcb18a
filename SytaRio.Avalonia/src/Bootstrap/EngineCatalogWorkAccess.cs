/*
 * Leases catalog folders from the engine over an RPC transport: AcquireAsync locks the given
 * folders, AcquireSubtreesAsync locks their subtrees, and disposing the returned lease releases
 * it. While the engine reports the catalog busy, acquisition retries every 100 ms. Unless waiting
 * was requested or access is passive, it first asks the engine once to stop conflicting indexing.
 * With a DesktopEngineConnection transport, local work is counted until the lease is released or
 * acquisition fails.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Services.Engine;

namespace SytaRio.App.Avalonia.Bootstrap;

internal sealed class EngineCatalogWorkAccess(
    IEngineRpcTransport client,
    Guid? ownerSessionId = null,
    bool waitForWork = false,
    bool requireUnviewed = false,
    Guid? transferClaimId = null)
    : SytaRio.Core.Engine.IEngineTransferWorkAccess, SytaRio.Core.Engine.IEngineCatalogWorkAccess
{
    /// <summary>
    /// Returns Guid.Empty when no transfer claim was given.
    /// </summary>
    public Guid ClaimId => transferClaimId ?? Guid.Empty;
    public ValueTask<IAsyncDisposable> AcquireAsync(IEnumerable<string> folderPaths, CancellationToken ct = default)
        => AcquireCoreAsync(folderPaths, includeDescendants: false, ct);

    public ValueTask<IAsyncDisposable> AcquireSubtreesAsync(IEnumerable<string> folderPaths, CancellationToken ct = default)
        => AcquireCoreAsync(folderPaths, includeDescendants: true, ct);

    private async ValueTask<IAsyncDisposable> AcquireCoreAsync(
        IEnumerable<string> folderPaths, bool includeDescendants, CancellationToken ct)
    {
        // Blank paths are dropped and the rest made absolute; Distinct compares ordinally, so
        // paths that differ only by case both remain.
        var normalized = folderPaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .Distinct()
            .ToArray();
        // With no paths there is nothing to lock, so the shared no-op lease is returned without
        // any RPC or local-work count.
        if (normalized.Length == 0) return EmptyLease.Instance;

        var args = JsonSerializer.SerializeToElement(new
        {
            folderPaths = normalized,
            ownerSessionId,
            requireUnviewed,
            includeDescendants,
            transferClaimId
        });
        var shared = client as DesktopEngineConnection;
        // Counted before the first attempt; the catch below undoes it on any failure, while a
        // granted lease passes that duty to WorkLease.
        shared?.StartLocalWork();
        try
        {
            var prepared = false;
            while (true)
            {
                try
                {
                    var result = await client.InvokeAsync("acquireWork", args, ct).ConfigureAwait(false);
                    return new WorkLease(client, result.GetProperty("workLeaseId").GetGuid(), shared);
                }
                catch (EngineCatalogBusyException error)
                when (waitForWork || error.IsWorkConflict)
                {
                    // Throwing here ends the retry loop, and the outer catch then ends local work.
                    shared?.ThrowIfLocalWorkDraining();
                    // Without waitForWork, the filter retries only work conflicts; the first such
                    // conflict asks the engine once to stop overlapping indexing.
                    if (!waitForWork && !prepared && !CatalogWorkAccess.IsPassive)
                    {
                        await client.InvokeAsync("engine/prepareWork", args, ct).ConfigureAwait(false);
                        prepared = true;
                    }
                    // Fixed 100 ms poll; cancelling ct ends both the delay and the loop.
                    await Task.Delay(100, ct).ConfigureAwait(false);
                }
            }
        }
        catch
        {
            shared?.EndLocalWork();
            throw;
        }
    }

    private sealed class EmptyLease : IAsyncDisposable
    {
        public static readonly EmptyLease Instance = new();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class WorkLease(IEngineRpcTransport client, Guid workLeaseId, DesktopEngineConnection? shared) : IAsyncDisposable
    {
        private int _disposed;
        public async ValueTask DisposeAsync()
        {
            // Only the first dispose sends releaseWork.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            try
            {
                // CancellationToken.None makes sure release is attempted during shutdown; I/O,
                // cancellation and disposal errors are swallowed, and local work always ends.
                await client.InvokeAsync("releaseWork", JsonSerializer.SerializeToElement(new { workLeaseId }), CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (IOException) { }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            finally { shared?.EndLocalWork(); }
        }
    }
}
