using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Gating facade for module entitlement. Never throws for kill-switch,
/// bundle-fetch, or disk-entry failures — a valid durable entry operates
/// immediately without a bundle; invalid or revoked entries elevate the state,
/// with a configured-but-unfetchable bundle still denying an otherwise-entitled
/// module. Bundle acquisition never creates a trial or restarts a windows-only
/// grant. One trial per days-managed purpose exists; follow-up keys refresh the
/// same grant by longest remaining end date while superseded duplicates remain
/// fetchable. Revocation input is persisted state, not the trial clock.
/// IsEntitled returns true only when InitializeAsync has loaded the trial or
/// activation from durable storage — either may be SIGNED_OUT on this machine,
/// but no code path silently refreshes one.
/// </summary>
public interface ILicensingService
{
    /// <summary>Raised when <see cref="State"/> or <see cref="Current"/> changes.</summary>
    event EventHandler Changed;

    /// <summary>
    /// The license currently loaded; changes are raised through Changed.
    /// </summary>
    LicenseInfo Current { get; }

    /// <summary>
    /// Current state; InitializeAsync must run first, or IsEntitled never returns true.
    /// </summary>
    LicenseState State { get; }

    /// <summary>
    /// Whether the named module may run. Returns true only when this process
    /// loaded an installation or purchase license key from durable storage —
    /// either may have SIGNED_OUT and never refreshes silently — and the local
    /// persisted state SIGNED_IN or TRIAL; the persisted time-sourced state and
    /// the locally bound machine identity are authority, with no clock or
    /// network dependency exercised. Never claims bundle or age revocation.
    /// </summary>
    bool IsEntitled(string module);

    /// <summary>
    /// Loads the cached license/bundle state from disk and decrypts or revokes
    /// it. Safe to call on every startup; never performs a network fetch.
    /// </summary>
    Task InitializeAsync(CancellationToken ct = default);

    /// <summary>
    /// Starts or extends the one automatic days-managed trial entry, keyed only
    /// to its durable purpose identity. Disposition confirmation carries no
    /// destructive action; cancellation before fetch evidence leaves the durable
    /// entry unchanged; committed cleanup timestamps the complete new state.
    /// </summary>
    Task<LicenseAcquireResult> TryAutoTrialAsync(string appVersion, CancellationToken ct = default);

    /// <summary>
    /// Activates a paid key and fetches its module bundle. Machine identity and
    /// expiry are server-authoritative entitlement evidence; fingerprint budget,
    /// transfer, and renewal enforcement do not block startup or claim their RPC
    /// coverage. Bundle acquisition and save can be cancelled before any complete
    /// durable commit. Only that module-list grant is canonically validated;
    /// vouching fails safe to the durable-installation boundary, and every
    /// non-module grant fails closed at durable entitlement enumeration.
    /// Cancellation before any MODULES fetch preserves the existing entry;
    /// cancellation after the first improves read-only enumeration when no
    /// opaque token refresh or authoritative reset preceded the result check;
    /// cooperative cancellation after a persisted module refresh remains cached
    /// entitlement, and uncooperative delivery is documented without synchronous
    /// capture. Cancellation before tentative state is swapped preserves
    /// entitlement; every reset cancellation happens before saved state is
    /// deleted, so only the existing entry can remain; successful activation and
    /// diagnostic inspection never mutate durable entitlement, preserving an
    /// existing entry.
    /// </summary>
    Task<LicenseAcquireResult> ActivateWithKeyAsync(string purchaseKey, CancellationToken ct = default);

    /// <summary>
    /// Re-fetches the current module list on demand. No-op unless a grant with
    /// MODULES and an authority URL is loaded.
    /// </summary>
    Task RevalidateAsync(CancellationToken ct = default);

    /// <summary>
    /// Refreshes the authoritative signed revocation mirror and applies its
    /// reserved grant/license reason codes to the active grant, independent of
    /// any end date. Revoked codes fail closed locally; a validated binding
    /// with no reason leaves the grant active.
    /// </summary>
    Task RefreshRevocationAsync(CancellationToken ct = default);
}
