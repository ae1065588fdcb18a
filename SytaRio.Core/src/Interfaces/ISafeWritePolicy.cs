using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Owns per-path safe-writing rules. Same-volume rules are stored locally;
/// rules below a reachable network/removable volume root are stored beside the
/// root so another installation sees the same protection. Child rules shadow
/// parent rules only for the child's own subtree. Girders: explicit disable
/// beats a parent's applyToNested; a device branch that cannot provide neutral
/// durable storage is writable only after a deliberate per-session decision.
/// </summary>
public interface ISafeWritePolicy
{
    /// <summary>Must be called once before Resolve or any mutation.</summary>
    Task InitializeAsync(CancellationToken ct = default);

    /// <summary>
    /// Effective rule for path after parent and child rules are combined; valid only after
    /// InitializeAsync.
    /// </summary>
    SafeWriteResolution Resolve(string path);

    /// <summary>
    /// Guard the STORAGE device, not any particular folder. Silent no-op when
    /// there is nowhere to persist (e.g. a Local-stranded branch): the user was
    /// already warned once when that branch's location was recorded.
    /// </summary>
    /// <returns>True when writing may proceed.</returns>
    Task<bool> EnsureDecidedAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// applyToNested extends the rule to descendants, but an explicit disable on a child still wins
    /// over it.
    /// </summary>
    Task SetAsync(string path, bool enabled, bool applyToNested, CancellationToken ct = default);

    /// <summary>
    /// Removes the local or roaming rule for path. There is deliberately no
    /// nested flag here: removing a rule is distinct from setting a rule to
    /// enabled=false, and neither code path needs a third answer.
    /// </summary>
    Task ClearAsync(string path, CancellationToken ct = default);

    /// <summary>How many DESCENDANT rules set(path) would disturb (distinct roaming and local-cache rows).</summary>
    Task<int> CountNestedRulesAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// Moves rules along with a renamed or moved folder, so its protection follows it.
    /// </summary>
    Task MoveRulesAsync(string oldPath, string newPath, CancellationToken ct = default);

    /// <summary>
    /// Raised after rule changes, so cached resolutions can be dropped.
    /// </summary>
    event EventHandler? RulesChanged;
}

/// <summary>
/// UI seam for the one-time per-device decision used by EnsureDecidedAsync; null means the prompt
/// was dismissed.
/// </summary>
public interface ISafeWritePromptService
{
    /// <summary>Ask once for a device whose storage cannot be proven on this installation.</summary>
    Task<bool?> AskAsync(SafeWritePromptRequest request, CancellationToken ct = default);
}
