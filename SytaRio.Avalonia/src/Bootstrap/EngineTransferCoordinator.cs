/*
 * Wraps the engine's transfer RPC methods for moving or copying files through the engine. A grant
 * is created from source paths, then claimed against a target folder to obtain a lease. The lease
 * is either completed with a result or disposed, which abandons the claim. Every response passes
 * through Read, so a JSON null becomes an InvalidDataException instead of a null result. All calls
 * use the one transport passed to the constructor, including those made by the leases it hands
 * out.
 */
using System.Text.Json;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Engine;

namespace SytaRio.App.Avalonia.Bootstrap;

internal sealed class EngineTransferCoordinator : IEngineTransferCoordinator
{
    private IEngineRpcTransport _client;

    public EngineTransferCoordinator(IEngineRpcTransport client) => _client = client;

    public async Task<EngineTransferGrant> CreateGrantAsync(
        IReadOnlyList<string> sourcePaths,
        bool folders,
        CancellationToken ct = default)
    {
        return Read<EngineTransferGrant>(await _client.InvokeAsync(
            "transfer/create",
            JsonSerializer.SerializeToElement(new
            {
                sourcePaths,
                folders
            }),
            ct).ConfigureAwait(false));
    }

    public async Task<IEngineTransferLease> ClaimAsync(
        Guid grantId,
        IReadOnlyList<string> sourcePaths,
        string targetFolder,
        bool move,
        CancellationToken ct = default)
    {
        // The request is serialized once and resent unchanged on every retry.
        var request = JsonSerializer.SerializeToElement(new
        {
            grantId,
            sourcePaths,
            targetFolder,
            move
        });
        var prepared = false;
        // There is no retry limit: the loop ends only on a successful claim, on cancellation of
        // ct, or on an exception other than a work conflict, which propagates.
        while (true)
        {
            try
            {
                var response = await _client.InvokeAsync("transfer/claim", request, ct).ConfigureAwait(false);
                var claim = Read<EngineTransferClaim>(response);
                return new TransferLease(_client, claim.ClaimId);
            }
            catch (EngineCatalogBusyException work) when (work.IsWorkConflict)
            {
                // Ask the engine once to prepare the affected directories,
                // then keep retrying the claim.
                if (!prepared)
                {
                    // Existing directories are sent as they are, any other path as its parent
                    // directory, plus the target folder, without duplicates; for sources /a/x.txt
                    // and /a/y.txt and target /d the list is /a and /d.
                    var prepare = sourcePaths.Select(path => Directory.Exists(path)
                            ? path
                            : Path.GetDirectoryName(Path.GetFullPath(path))!)
                        .Append(targetFolder)
                        .Distinct(StringComparer.Ordinal)
                        .ToArray();
                    await _client.InvokeAsync(
                        "engine/prepareWork",
                        JsonSerializer.SerializeToElement(new { sourcePaths = prepare }),
                        ct).ConfigureAwait(false);
                    // Set only after the prepare call returns; if that call throws, the exception
                    // leaves ClaimAsync instead of being retried.
                    prepared = true;
                }

                // A cancelled ct ends this wait with an OperationCanceledException.
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
        }
    }

    public async Task<EngineTransferStatus> GetStatusAsync(Guid grantId, CancellationToken ct = default)
    {
        return Read<EngineTransferStatus>(await _client.InvokeAsync(
            "transfer/status",
            JsonSerializer.SerializeToElement(new { grantId }),
            ct).ConfigureAwait(false));
    }

    public async Task RevokeAsync(Guid grantId, CancellationToken ct = default)
    {
        await _client.InvokeAsync("transfer/revoke", JsonSerializer.SerializeToElement(new { grantId }), ct)
            .ConfigureAwait(false);
    }

    private static T Read<T>(JsonElement value)
    {
        return JsonSerializer.Deserialize<T>(value)
               ?? throw new InvalidDataException("The engine transfer response is missing.");
    }

    /// <summary>
    /// Holds one claim until it is completed or abandoned. _finished is 0 while the claim is open
    /// and 1 afterwards, and it is only read and written through Volatile and Interlocked.
    /// </summary>
    private sealed class TransferLease : IEngineTransferLease
    {
        private IEngineRpcTransport _client;
        private readonly Guid _claimId;
        private int _finished;

        public TransferLease(IEngineRpcTransport client, Guid claimId)
        {
            _client = client;
            _claimId = claimId;
        }

        // Valid only until the lease is completed or disposed; the work
        // access carries this lease's claim id.
        public IEngineCatalogWorkAccess CreateWorkAccess()
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _finished) != 0, this);
            return new EngineCatalogWorkAccess(_client, null, false, false, _claimId);
        }

        public async Task CompleteAsync(
            EngineTransferCompletion completion,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(completion);
            // Completing a lease that is already completed or disposed sends nothing.
            if (Volatile.Read(ref _finished) != 0) return;
            await _client.InvokeAsync(
                "transfer/complete",
                JsonSerializer.SerializeToElement(new
                {
                    claimId = _claimId,
                    completion
                }),
                ct).ConfigureAwait(false);
            // The flag is raised only after the engine accepted the completion, so a failed
            // completion leaves the lease open and a later DisposeAsync still sends
            // transfer/abandon.
            Interlocked.Exchange(ref _finished, 1);
        }

        public async ValueTask DisposeAsync()
        {
            // A lease disposed without completion abandons its claim.
            if (Interlocked.Exchange(ref _finished, 1) != 0) return;
            // Only the first call to reach the exchange above gets past it, so abandon is sent at
            // most once and never after a successful completion; the call carries no cancellation
            // token.
            try
            {
                await _client.InvokeAsync(
                    "transfer/abandon",
                    JsonSerializer.SerializeToElement(new { claimId = _claimId })).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // The engine may already be shutting down.
            }
        }
    }
}
