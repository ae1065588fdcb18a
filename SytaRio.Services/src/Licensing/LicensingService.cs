/*
 * Verifies licence tokens, holds the accepted one in memory, and answers entitlement questions by
 * handing it, an effective current time and the set of revoked licence ids to
 * EntitlementEvaluator. Trial requests, key activation and revalidation each take the _updates
 * semaphore, call the API client, and pass any returned token through TryApplyToken, which checks
 * signature, revalidation binding, device fingerprint and product before replacing _current. The
 * effective time only moves forward: it is the largest of the local clock, server time and token
 * IssuedAt values seen. That time and the revoked ids are saved through the token store and
 * restored in the constructor when the saved product id matches. Accepting a token or learning of
 * a revocation raises Changed, and subscriber exceptions are logged rather than thrown.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.Licensing;

/// <summary>
/// Owns the app's licence lifecycle (trial → paid → refresh → time-loop → offline-grace). Holds the
/// verified <see cref="LicenseInfo"/> in memory, makes the entitlement decision, and runs the
/// SytaRio-LicSrv protocol. The decision logic lives in <see cref="EntitlementEvaluator"/>; this class
/// adds the monotonic time, the persisted client state, the network client and the token store.
/// </summary>
public sealed class LicensingService : ILicensingService, IDisposable
{
    private readonly LicensingConfig _config;
    private readonly ILicenseTokenVerifier _verifier;
    private readonly ILicenseTokenStore _store;
    private readonly IDeviceFingerprintProvider _fingerprint;
    /// <summary>
    /// Null when no client was injected and the config is not usable; the network paths then return
    /// NOT_CONFIGURED or do nothing.
    /// </summary>
    private readonly LicSrvApiClient? _api;
    private readonly ILogger<LicensingService> _logger;
    private readonly TimeProvider _time;

    /// <summary>
    /// Guards _current, _revoked, _maxSeen and _lastPersistedMaxSeen; it is taken only around
    /// synchronous sections, never across an await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Held across the awaits of whole network operations, which a lock statement cannot span;
    /// _gate is still taken inside it whenever state is touched.
    /// </summary>
    private readonly SemaphoreSlim _updates = new(1, 1); // serializes activation / trial / revalidate
    /// <summary>
    /// Filled from the CRL and from revalidation replies, only ever added to, and written out in
    /// full with every persisted state.
    /// </summary>
    private readonly HashSet<Guid> _revoked = [];
    private LicenseInfo? _current;
    private DateTimeOffset _maxSeen = DateTimeOffset.MinValue; // monotonic clock (rolled-back-clock defence)
    /// <summary>
    /// The _maxSeen value last written to the store; Now compares against it so that reads persist
    /// at most once per 30 minutes of clock advance.
    /// </summary>
    private DateTimeOffset _lastPersistedMaxSeen = DateTimeOffset.MinValue;

    public LicensingService(
        LicensingConfig config,
        ILicenseTokenVerifier verifier,
        ILicenseTokenStore store,
        IDeviceFingerprintProvider fingerprint,
        ILogger<LicensingService> logger)
        : this(config, verifier, store, fingerprint, logger, null, TimeProvider.System) { }

    // Testing seam: inject a fake API client and a controllable clock without touching the registry/network.
    internal LicensingService(
        LicensingConfig config,
        ILicenseTokenVerifier verifier,
        ILicenseTokenStore store,
        IDeviceFingerprintProvider fingerprint,
        ILogger<LicensingService> logger,
        LicSrvApiClient? api,
        TimeProvider time)
    {
        _config = config;
        _verifier = verifier;
        _store = store;
        _fingerprint = fingerprint;
        _logger = logger;
        _time = time;
        // An injected client wins; otherwise a real client is built only for a usable config.
        _api = api ?? (config.IsUsable ? new LicSrvApiClient(config) : null);

        try
        {
            // A failed load is logged and leaves the clock at MinValue with no revocations, so
            // construction never throws from here.
            var state = _store.LoadState();
            // State saved for a different product id, compared case-insensitively, is ignored.
            if (state is not null && string.Equals(state.ProductId, config.ProductId, StringComparison.OrdinalIgnoreCase))
            {
                // Setting both values keeps Now from re-saving the restored value straight away.
                _maxSeen = _lastPersistedMaxSeen = state.MaxSeenUtc;
                foreach (var id in state.RevokedLicenseIds) _revoked.Add(id);
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "[LICENSE] Could not restore licensing state."); }
    }

    public event EventHandler? Changed;

    public LicenseInfo? Current { get { lock (_gate) return _current; } }

    /// <summary>
    /// Reading Now inside the lock can advance and persist _maxSeen, so this getter has side
    /// effects.
    /// </summary>
    public LicenseState State { get { lock (_gate) return EntitlementEvaluator.ResolveState(_current, Now, _revoked); } }

    public bool IsEntitled(string module) { lock (_gate) return EntitlementEvaluator.IsEntitled(_current, module, _config.ProductId, Now, _revoked); }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await _updates.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var token = _store.Load();
            if (string.IsNullOrWhiteSpace(token)) return;
            // persist is false because the token was just read from the store; a rejected token
            // stays stored while _current is left unchanged.
            if (!TryApplyToken(token, persist: false))
                _logger.LogInformation("[LICENSE] Stored token failed verification or device binding; ignoring.");
        }
        finally { _updates.Release(); }
    }

    public async Task<LicenseAcquireResult> TryAutoTrialAsync(string? appVersion, CancellationToken ct = default)
    {
        await _updates.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A purchased licence must never be downgraded by a trial. Check under the update lock so a
            // concurrent activation can't race.
            if (Current is { IsTrialLike: false })
                return LicenseAcquireResult.Failure("PAID_LICENSE_PRESENT", "A purchased license is already installed.");
            return await TryAutoTrialCoreAsync(appVersion, ct).ConfigureAwait(false);
        }
        finally { _updates.Release(); }
    }

    private async Task<LicenseAcquireResult> TryAutoTrialCoreAsync(string? appVersion, CancellationToken ct)
    {
        if (_api is null)
            return LicenseAcquireResult.Failure("NOT_CONFIGURED", "Licensing endpoint is not configured.");

        try
        {
            // The trial is requested with a fingerprint-derived email, the fingerprint itself and
            // a device descriptor carrying the app version.
            var outcome = await _api.RequestEvalAsync(
                SyntheticEmail(), appVersion, _fingerprint.Get(), Device(appVersion), ct).ConfigureAwait(false);

            // An empty License still counts as success and returns the server status with nothing
            // applied; only a token that fails TryApplyToken is an error.
            if (!string.IsNullOrWhiteSpace(outcome.License) && !TryApplyToken(outcome.License))
                return LicenseAcquireResult.Failure("BAD_TOKEN", "Issued license failed verification.");

            _logger.LogInformation("[LICENSE] Auto-trial {Status}; validUntil={Until}", outcome.Status, outcome.ValidUntil);
            return LicenseAcquireResult.Success(outcome.Status);
        }
        catch (LicSrvApiException ex)
        {
            _logger.LogInformation("[LICENSE] Auto-trial failed: {Code} {Message}", ex.Code, ex.Message);
            return LicenseAcquireResult.Failure(ex.Code, ex.Message);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Reached only when the token is not cancelled; a cancelled request propagates instead
            // of becoming a NETWORK failure.
            _logger.LogWarning(ex, "[LICENSE] Auto-trial network error.");
            return LicenseAcquireResult.Failure("NETWORK", ex.Message);
        }
    }

    public async Task<LicenseAcquireResult> ActivateWithKeyAsync(string purchaseKey, CancellationToken ct = default)
    {
        await _updates.WaitAsync(ct).ConfigureAwait(false);
        try { return await ActivateCoreAsync(purchaseKey, ct).ConfigureAwait(false); }
        finally { _updates.Release(); }
    }

    private async Task<LicenseAcquireResult> ActivateCoreAsync(string purchaseKey, CancellationToken ct)
    {
        if (_api is null)
            return LicenseAcquireResult.Failure("NOT_CONFIGURED", "Licensing endpoint is not configured.");

        try
        {
            var outcome = await _api.ActivateAsync(purchaseKey, _fingerprint.Get(), Device(null), ct).ConfigureAwait(false);
            // Unlike the trial path, activation needs a token, so an empty or invalid one yields
            // BAD_TOKEN.
            if (!TryApplyToken(outcome.License))
                return LicenseAcquireResult.Failure("BAD_TOKEN", "Activated license failed verification.");

            _logger.LogInformation("[LICENSE] Activated (reused={Reused}).", outcome.Reused);
            return LicenseAcquireResult.Success("activated");
        }
        catch (LicSrvApiException ex) { return LicenseAcquireResult.Failure(ex.Code, ex.Message); }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "[LICENSE] Activation network error.");
            return LicenseAcquireResult.Failure("NETWORK", ex.Message);
        }
    }

    public async Task RevalidateAsync(CancellationToken ct = default)
    {
        await _updates.WaitAsync(ct).ConfigureAwait(false); // serialize with activation so the current licence can't change underneath
        try { await RevalidateCoreAsync(ct).ConfigureAwait(false); }
        finally { _updates.Release(); }
    }

    private async Task RevalidateCoreAsync(CancellationToken ct)
    {
        LicenseInfo? current;
        // Snapshot taken under _gate; the rest of the method works on this copy even if _current
        // changes.
        lock (_gate) current = _current;
        // Licences without an activation id, such as plain trials, are never revalidated.
        if (_api is null || current?.ActivationId is not { } activationId) return;

        try
        {
            // SyncTimeAsync catches its own errors, so a failed time sync does not stop the
            // revalidation call.
            await SyncTimeAsync(ct).ConfigureAwait(false);

            var outcome = await _api.RevalidateAsync(current.LicId, activationId, _fingerprint.Get(), ct).ConfigureAwait(false);
            switch (outcome.Status)
            {
                case "updated":
                    // expectedLicense rejects a token for another activation or one issued earlier
                    // than the held licence; such a token is ignored silently, and unknown
                    // statuses change nothing.
                    if (!string.IsNullOrWhiteSpace(outcome.License)) TryApplyToken(outcome.License, expectedLicense: current);
                    break;
                case "revoked":
                    // The current licence stays in _current; it is the id added to _revoked that
                    // EntitlementEvaluator checks.
                    lock (_gate) { _revoked.Add(current.LicId); PersistClientState(); }
                    RaiseChanged();
                    break;
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "[LICENSE] Revalidate skipped (offline?).");
        }
    }

    public async Task RefreshRevocationAsync(CancellationToken ct = default)
    {
        // Runs without _updates, so it can overlap other operations; _gate alone protects the set.
        if (_api is null) return;
        try
        {
            var crl = await _api.GetCrlAsync(null, ct).ConfigureAwait(false);
            bool changed;
            lock (_gate)
            {
                // HashSet ignores duplicates, so the count shows whether anything is new: 3 known
                // ids plus a CRL of one known and one new id gives 4, which triggers one save and
                // one Changed.
                var before = _revoked.Count;
                foreach (var id in crl.RevokedLicenseIds) _revoked.Add(id);
                changed = _revoked.Count != before;
                if (changed) PersistClientState();
            }
            if (changed) RaiseChanged();
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "[LICENSE] CRL refresh skipped (offline?).");
        }
    }

    /// <summary>Best-effort server-clock sync: the max of the server clock, every token's IssuedAt we've seen,
    /// and the local clock, so the user can't reset trial by setting their clock back.</summary>
    private async Task SyncTimeAsync(CancellationToken ct)
    {
        if (_api is null) return;
        try
        {
            var serverUtc = await _api.GetServerTimeAsync(ct).ConfigureAwait(false);
            lock (_gate)
            {
                // Server time can only raise _maxSeen; an earlier server time changes nothing,
                // though state is still saved.
                if (serverUtc > _maxSeen) _maxSeen = serverUtc;
                PersistClientState();
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "[LICENSE] Time sync skipped.");
        }
    }

    private bool TryApplyToken(string token, bool persist = true, LicenseInfo? expectedLicense = null)
    {
        var verified = _verifier.Verify(token);
        if (!verified.Ok || verified.Info is null) return false;

        // Bind revalidation server responses to the licence we actually have.
        if (expectedLicense is not null &&
            (verified.Info.ActivationId != expectedLicense.ActivationId ||
             verified.Info.IssuedAt < expectedLicense.IssuedAt)) return false;

        // Strict and fuzzy modes both require the token fingerprint to equal the current aggregate
        // exactly under ordinal comparison; any other mode skips the device check.
        if (verified.Info.HwBindingMode is "strict" or "fuzzy" &&
            !string.Equals(verified.Info.HwBindingFingerprint, _fingerprint.Get().Aggregate, StringComparison.Ordinal))
        {
            _logger.LogInformation("[LICENSE] Token is bound to a different device fingerprint.");
            return false;
        }

        if (!string.Equals(verified.Info.Product, _config.ProductId, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("[LICENSE] Token product '{Product}' != '{Expected}'.", verified.Info.Product, _config.ProductId);
            return false;
        }

        lock (_gate)
        {
            if (persist) _store.Save(token);
            _current = verified.Info;
            // Example: _maxSeen 10:00, token IssuedAt 10:05, local 10:02 gives 10:05, and Now
            // keeps returning 10:05 until the local clock passes it.
            if (verified.Info.IssuedAt > _maxSeen) _maxSeen = verified.Info.IssuedAt;
            var local = Now; // advance the monotonic guard so a later decrease can't resurrect trial/grace
            if (local > _maxSeen) _maxSeen = local;
            PersistClientState();
        }
        // Raised after _gate is released, so handlers do not run while holding it.
        RaiseChanged();
        return true;
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>The effective "now": the machine clock, but never less than the highest time we've already seen.</summary>
    private DateTimeOffset Now
    {
        get
        {
            // Example: after a token sets _maxSeen to 12:00, winding the clock back to 09:00 still
            // returns 12:00.
            var local = _time.GetUtcNow();
            if (local > _maxSeen) _maxSeen = local;
            if (_maxSeen - _lastPersistedMaxSeen >= TimeSpan.FromMinutes(30)) PersistClientState();
            return _maxSeen;
        }
    }

    private void PersistClientState()
    {
        // State rows require a GUID product id; if the configured one isn't, skip persistence instead of
        // crashing the pure read accessors.
        if (!Guid.TryParse(_config.ProductId, out var productGuid) || productGuid == Guid.Empty) return;
        try
        {
            // Saves a snapshot of all revoked ids; _lastPersistedMaxSeen advances only on success,
            // so a failed write is retried by a later Now read.
            _store.SaveState(new LicenseClientState(_config.ProductId, _maxSeen, [.. _revoked]));
            _lastPersistedMaxSeen = _maxSeen;
        }
        catch (Exception ex) { _logger.LogWarning(ex, "[LICENSE] Could not persist licensing state."); }
    }

    private void RaiseChanged()
    {
        // Handler exceptions are logged, but one throwing handler stops the later handlers in the
        // invocation list.
        try { Changed?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { _logger.LogWarning(ex, "[LICENSE] Changed subscriber failed."); }
    }

    private string SyntheticEmail()
    {
        // Lowercase hex SHA-256 of the UTF-8 fingerprint aggregate, cut to its first 16 hex digits
        // (64 bits), so the same device always gets the same address.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_fingerprint.Get().Aggregate))).ToLowerInvariant();
        return "device-" + hash[..16] + "@eval.sytario.example";
    }

    /// <summary>
    /// Reports the machine name and OS description, with IsVm always false.
    /// </summary>
    private static DeviceDescriptor Device(string? appVersion) => new(
        Environment.MachineName,
        RuntimeInformation.OSDescription,
        IsVm: false,
        appVersion);

    /// <summary>
    /// Disposes the API client whether it was built here or injected.
    /// </summary>
    public void Dispose() => _api?.Dispose();
}
