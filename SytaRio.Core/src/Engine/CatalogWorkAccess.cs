using System.Threading;

namespace SytaRio.Core.Engine;

/// <summary>
/// The shared core's view of catalog-level work admission. The access provider noops until a host
/// configures one - the in-process desktop build is a single process speaking no engine protocol, and
/// coordinating it here would manufacture a conflict against its own sibling operations.
/// </summary>
public interface IEngineCatalogWorkAccess
{
    /// <summary>
    /// Acquires catalog-level work access on every target. Targets are supplied as the folders they lie
    /// in; a provider canonicalizes each before ordering acquisition to keep contention deadlock-free.
    /// </summary>
    /// <returns>Null where nothing is configured; otherwise a lease the caller disposes.</returns>
    ValueTask<IAsyncDisposable?> AcquireAsync(
        IEnumerable<string> folderPaths,
        CancellationToken ct = default);

    /// <summary>
    /// Acquires work admission for targets where each supplied path is already the operation's complete
    /// canonical root. Most providers need only <see cref="AcquireAsync"/>; engine providers override
    /// this to avoid deriving a parent from a path that has no physical parent, such as a drive root.
    /// </summary>
    ValueTask<IAsyncDisposable?> AcquireSubtreesAsync(
        IEnumerable<string> folderPaths,
        CancellationToken ct = default) => AcquireAsync(folderPaths, ct);
}

/// <summary>
/// Carries the current operation's catalog-work requirements across the shared core's awaits. This is
/// deliberately ambient: call sites use <see cref="AcquireFilesAsync"/> near the operation rather than
/// threading an engine-work token through every catalog method.
/// </summary>
public static class CatalogWorkAccess
{
    /// <summary>
    /// This is the process-wide fallback. Configure writes it with Volatile, and readers use
    /// Volatile, so a provider set on one thread is seen by work on others.
    /// </summary>
    private static IEngineCatalogWorkAccess? provider;
    /// <summary>
    /// This is the per-request provider. It flows down the async context and takes precedence over
    /// the process-wide one. A value set inside an awaited method does not flow back to its caller.
    /// </summary>
    private static readonly AsyncLocal<IEngineCatalogWorkAccess?> RequestProvider = new();
    private static readonly AsyncLocal<bool> PassiveWork = new();

    /// <summary>
    /// Whether the current operation is machinery's own sweep rather than the user's request.
    /// Carried per async context, like the provider.
    /// </summary>
    public static bool IsPassive => PassiveWork.Value;

    /// <summary>
    /// Marks the enclosed work as machinery's rather than a user's request. Disposing the returned scope
    /// restores the previous marking.
    /// </summary>
    public static IDisposable EnterPassiveScope()
    {
        // The previous value is captured so nested scopes unwind correctly. Disposing an inner
        // scope leaves the outer one still passive. Scopes must be disposed in reverse order of
        // entry.
        var previous = PassiveWork.Value;
        PassiveWork.Value = true;
        return new PassiveScope(previous);
    }

    /// <summary>Whether a work provider is currently ambient or configured on this path.</summary>
    public static bool IsConfigured => RequestProvider.Value is not null || Volatile.Read(ref provider) is not null;

    /// <summary>
    /// The stream identity of the transfer now running on this ambient engine request. A receive handoff
    /// moves private staging into its claim; the active receive surface must accept only that exact
    /// claim, never inherit work authority by sharing the session id.
    /// </summary>
    public static Guid? TransferClaimId =>
        RequestProvider.Value is IEngineTransferWorkAccess transfer && transfer.ClaimId != Guid.Empty
            ? transfer.ClaimId
            : null;

    /// <summary>Configures catalog work admission for this process. Passing null disables it.</summary>
    public static void Configure(IEngineCatalogWorkAccess? access) => Volatile.Write(ref provider, access);

    /// <summary>
    /// Routes catalog work admission through a per-request provider for the awaited scope. Engine dispatch
    /// uses this after reading the trusted protocol envelope. The previous value is restored even when the
    /// operation faults.
    /// </summary>
    public static IDisposable UseProvider(IEngineCatalogWorkAccess? access)
    {
        // Passing null here does not disable admission. Lookups fall back to the provider set by
        // Configure.
        var previous = RequestProvider.Value;
        RequestProvider.Value = access;
        return new RequestScope(previous);
    }

    /// <summary>Acquires admission for the supplied folders.</summary>
    public static ValueTask<IAsyncDisposable?> AcquireFoldersAsync(
        IEnumerable<string> folderPaths,
        CancellationToken ct = default)
    {
        // The local name shadows the static field, hence the qualified read.
        var provider = RequestProvider.Value ?? Volatile.Read(ref CatalogWorkAccess.provider);
        // With no provider, a no-op lease is returned rather than null, so this path never needs a
        // null check. A configured provider's AcquireAsync may still return null.
        return provider is null
                ? ValueTask.FromResult<IAsyncDisposable?>(EmptyLease.Instance)
                : provider.AcquireAsync(folderPaths, ct);
    }

    /// <summary>
    /// Acquires admission for the folders containing the supplied catalogued file paths. This is the
    /// common import/sweep/search call shape: the caller names files, not folders, while providers still
    /// serialize one folder's namespace where needed.
    /// </summary>
    public static ValueTask<IAsyncDisposable?> AcquireFilesAsync(
        IEnumerable<string> filePaths,
        CancellationToken ct = default) =>
        AcquireFoldersAsync(
            filePaths.Select(path => Path.GetDirectoryName(Path.GetFullPath(path))!).Distinct(),
            ct);

    /// <summary>Acquires admission for folder targets named by their complete canonical paths.</summary>
    public static ValueTask<IAsyncDisposable?> AcquireFolderTreesAsync(
        IEnumerable<string> folderPaths,
        CancellationToken ct = default)
    {
        // This has the same precedence as AcquireFoldersAsync, but paths go to
        // AcquireSubtreesAsync as canonical roots and are not reduced to a parent.
        var provider = RequestProvider.Value ?? Volatile.Read(ref CatalogWorkAccess.provider);
        return provider is null
                ? ValueTask.FromResult<IAsyncDisposable?>(EmptyLease.Instance)
                : provider.AcquireSubtreesAsync(folderPaths, ct);
    }

    private sealed class EmptyLease : IAsyncDisposable
    {
        /// <summary>
        /// One shared instance is enough because disposing it does nothing and has no state, so
        /// repeated disposal is harmless.
        /// </summary>
        internal static readonly EmptyLease Instance = new();

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class RequestScope(IEngineCatalogWorkAccess? previous) : IDisposable
    {
        public void Dispose() => RequestProvider.Value = previous;
    }

    private sealed class PassiveScope(bool previous) : IDisposable
    {
        public void Dispose() => PassiveWork.Value = previous;
    }
}
