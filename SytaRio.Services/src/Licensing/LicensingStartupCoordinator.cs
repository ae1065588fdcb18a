using System.Reflection;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.Licensing;

/// <summary>
/// Host-service wrapper around LicensingService. Responsible for:
/// <list type="bullet">
///   <item>Startup — load the stored token, refresh the CRL and run the licence maintenance cycle.</item>
///   <item>Scheduled maintenance (CRL refresh, trial retry or revalidation) while the app keeps running.</item>
/// </list>
/// Behavioural contract:
/// <list type="bullet">
///   <item>Background maintenance runs on its own task and never blocks the app.</item>
///   <item>Network failures are silent (logged) — the app remains usable.</item>
/// </list>
/// </summary>
public sealed class LicensingStartupCoordinator : IDisposable
{
    private static readonly TimeSpan DefaultMaintenanceInterval = TimeSpan.FromHours(12);

    private readonly ILicensingService _licensing;
    private readonly LicensingConfig _config;
    private readonly ILogger<LicensingStartupCoordinator> _logger;
    private readonly TimeSpan _maintenanceInterval;
    private int _maintenanceStarted;
    private readonly CancellationTokenSource _cts = new();

    public LicensingStartupCoordinator(
        ILicensingService licensing,
        LicensingConfig config,
        ILogger<LicensingStartupCoordinator> logger,
        TimeSpan? maintenanceInterval = null)
    {
        _licensing = licensing;
        _config = config;
        _logger = logger;
        // A null, zero or negative interval falls back to 12 hours, which PeriodicTimer needs
        // because it rejects non-positive periods.
        _maintenanceInterval = maintenanceInterval > TimeSpan.Zero ? maintenanceInterval.Value : DefaultMaintenanceInterval;
    }

    /// <summary>
    /// One-shot startup: initialises local state, then runs the same maintenance cycle used by the background
    /// timer, so a license persisted by an older build is revalidated at launch, not only trialled.
    /// </summary>
    public async Task RunStartupAsync(string? appVersion = null, CancellationToken ct = default)
    {
        // Cancellation is rethrown; any other load failure is logged so startup still continues to
        // maintenance.
        try { await _licensing.InitializeAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "[LICENSE] Startup token load failed.");
        }

        if (!_config.IsUsable)
        {
            _logger.LogInformation("[LICENSE] Licensing not configured; using the local-trial fallback.");
            return;
        }

        // Runs inline at startup; the background loop's first run is one full interval later, as
        // PeriodicTimer does not tick immediately.
        await MaintainOnceAsync(appVersion ?? ResolveProductVersion(), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Start the periodic background work, so a process left running keeps revalidating and refreshing
    /// revocation without waiting for the next launch. Only the first call has an effect.
    /// </summary>
    public void StartBackgroundMaintenance(string? appVersion = null)
    {
        if (!_config.IsUsable) return;
        // Atomic check-and-set so concurrent callers start at most one loop.
        if (Interlocked.Exchange(ref _maintenanceStarted, 1) == 1) return;

        var version = appVersion ?? ResolveProductVersion();
        // Fire-and-forget; the loop catches its own exceptions, and Dispose cancels it through
        // _cts.
        _ = Task.Run(() => MaintenanceLoopAsync(version, _cts.Token));
    }

    private async Task MaintenanceLoopAsync(string appVersion, CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(_maintenanceInterval);
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                await MaintainOnceAsync(appVersion, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* app is shutting down */ }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[LICENSE] Maintenance loop stopped unexpectedly.");
        }
    }

    private async Task MaintainOnceAsync(string appVersion, CancellationToken ct)
    {
        // 1. Refresh the revocation list (silent no-op offline).
        await _licensing.RefreshRevocationAsync(ct).ConfigureAwait(false);

        var current = _licensing.Current;
        // A licence with an eval window keeps asking the trial endpoint and is never revalidated
        // here.
        if (current is { EvalWindowUntil: not null })
        {
            // 2. Try-before-buy trial: a soft failure is fine; it is retried on every cycle.
            await _licensing.TryAutoTrialAsync(appVersion, ct).ConfigureAwait(false);
            return;
        }

        // An active licence, or any activated one, is heartbeated through revalidation.
        var revalidate = true;
        // Active licences always revalidate; otherwise only ones with an ActivationId do, and
        // RevalidateAsync ignores the rest anyway.
        if (_licensing.State is not LicenseState.Active)
        {
            // Read again because RefreshRevocationAsync may have changed state since the first
            // read.
            current = _licensing.Current;
            revalidate = current?.ActivationId is { };
        }
        if (revalidate)
        {
            await _licensing.RevalidateAsync(ct).ConfigureAwait(false);
            return;
        }

        // 3. Try acquiring a licence if nothing usable is installed.
        var result = await _licensing.TryAutoTrialAsync(appVersion, ct).ConfigureAwait(false);
        if (!result.Ok)
            _logger.LogInformation("[LICENSE] Auto-trial not granted: {Code} {Message}", result.ErrorCode, result.ErrorMessage);
    }

    private static string ResolveProductVersion()
    {
        // Prefer the informational version without build metadata; otherwise send MAJOR.MINOR of the
        // assembly version.
        var assembly = Assembly.GetEntryAssembly() ?? typeof(LicensingStartupCoordinator).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+', 2)[0];

        var version = assembly.GetName().Version;
        return version is null ? "0.0" : $"{version.Major}.{version.Minor}";
    }

    public void Dispose()
    {
        try { _cts.Cancel(); } catch { }
        _cts.Dispose();
    }
}
