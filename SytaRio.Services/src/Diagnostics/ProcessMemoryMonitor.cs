/*
 * Periodically samples process-wide memory plus per-component figures from registered diagnostics
 * sources and writes each sample as one structured log entry. CaptureSnapshot builds a sample,
 * caps and sanitises what sources return, and derives deltas and an allocation rate from the
 * previous capture. SampleAndLog wraps it, keeps a short trend of recent samples and raises the
 * log level when growth crosses a threshold. Start launches a background loop that logs a startup
 * sample, one sample per interval and a final shutdown sample. StopAsync and DisposeAsync cancel
 * that loop and wait for it, while Dispose only requests cancellation. Lifecycle changes and
 * sampling state use separate locks, so lifecycle calls do not wait behind a sample in progress.
 */
using System.Runtime;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.Diagnostics;

/// <summary>Writes one structured native/private and managed memory sample every 30s.</summary>
public sealed partial class ProcessMemoryMonitor : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Growth of 128 MiB (134,217,728 bytes) in working set, private or managed bytes, measured
    /// against the oldest trend point, turns a sample into a warning.
    /// </summary>
    private const long GrowthWarningBytes = 128L * 1024L * 1024L;
    /// <summary>
    /// These are caps on sources read per sample, components per sample and counters per component;
    /// MaximumSources also sets the 128-character cap in Limit.
    /// </summary>
    private const int MaximumSources = 128;
    private const int MaximumComponents = 256;
    private const int MaximumCounters = 32;
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan WarningCooldown = TimeSpan.FromMinutes(5);

    /// <summary>
    /// This lock guards _cts, _worker and _disposed, while _sampling separately guards _previous,
    /// _trend and the warning state.
    /// </summary>
    private readonly object _lifecycle = new();
    private readonly object _sampling = new();

    private readonly IMemoryDiagnosticsSource[] _sources;
    private readonly ILogger<ProcessMemoryMonitor> _logger;
    private readonly TimeSpan _interval;
    private readonly TimeProvider _clock;
    private readonly Func<ProcessMemorySnapshot> _collectProcess;
    private readonly Queue<TrendPoint> _trend = new();
    private CancellationTokenSource? _cts;
    private Task? _worker;
    private ProcessMemorySnapshot? _previous;
    private long _previousTimestamp;
    private long? _lastWarningTimestamp;
    private long _sampleNumber;
    private int _schemaLogged;
    private bool _disposed;

    /// <summary>Starts a sampler for the supplied lifetime-managed memory sources.</summary>
    public ProcessMemoryMonitor(
        IEnumerable<IMemoryDiagnosticsSource> sources,
        ILogger<ProcessMemoryMonitor> logger,
        TimeSpan? interval = null,
        TimeProvider? clock = null)
        : this(sources, logger, interval, clock, CollectProcess)
    {
    }

    internal ProcessMemoryMonitor(
        IEnumerable<IMemoryDiagnosticsSource> sources,
        ILogger<ProcessMemoryMonitor> logger,
        TimeSpan? interval,
        TimeProvider? clock,
        Func<ProcessMemorySnapshot> collectProcess)
    {
        ArgumentNullException.ThrowIfNull(sources);
        // One source beyond the cap is kept so CaptureSnapshot can tell there were more: with 200
        // sources, 129 are stored, 128 are read and "source-limit" is reported.
        _sources = sources.Take(MaximumSources + 1).ToArray();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Only positive intervals up to uint.MaxValue - 1 milliseconds, the range PeriodicTimer
        // accepts, are used; null, zero or negative values fall back to 30 seconds.
        _interval = interval is { Ticks: > 0, TotalMilliseconds: <= uint.MaxValue - 1 }
            ? interval.Value
            : DefaultInterval;
        _clock = clock ?? TimeProvider.System;
        _collectProcess = collectProcess ?? throw new ArgumentNullException(nameof(collectProcess));
    }

    /// <summary>Captures one sample without logging or rate limiting.</summary>
    public ProcessMemorySnapshot CaptureSnapshot()
    {
        // The lock serialises updates to _previous, which is the baseline for the next capture's
        // deltas and rate, including captures made directly through this method rather than
        // SampleAndLog.
        lock (_sampling)
        {
            List<string> sourceErrors = [];
            ProcessMemorySnapshot process;
            // A failing process collector is recorded by its exception type name and replaced by
            // an empty snapshot, so source components are still gathered.
            try { process = _collectProcess(); }
            catch (Exception exception)
            {
                sourceErrors.Add("process:" + exception.GetType().Name);
                process = new ProcessMemorySnapshot();
            }

            List<MemoryComponentSnapshot> components = [];
            foreach (var source in _sources.Take(MaximumSources))
            {
                // A null source is named "null-source"; calling it then throws
                // NullReferenceException, which the catch below records as
                // "null-source:NullReferenceException".
                string sourceName = source?.GetType().Name ?? "null-source";
                try
                {
                    var snapshots = source.GetMemorySnapshots();
                    if (snapshots is null)
                    {
                        sourceErrors.Add(sourceName + ":null-snapshot");
                        continue;
                    }

                    // remaining is the room left before this source's items are added and is used
                    // afterwards to flag truncation: with 250 components already held and 10
                    // returned, 6 are added and "component-limit" is recorded.
                    int remaining = MaximumComponents - components.Count;
                    for (int i = 0; i < snapshots.Count && components.Count < MaximumComponents; i++)
                    {
                        var snapshot = snapshots[i];
                        if (snapshot is null)
                        {
                            sourceErrors.Add(sourceName + ":null-component");
                            continue;
                        }

                        // Only the first 32 counters are kept, and their keys pass through Limit;
                        // when two keys truncate to the same text, the first value wins.
                        var counters = snapshot.Counters?
                            .Take(MaximumCounters)
                            .GroupBy(pair => Limit(pair.Key), StringComparer.Ordinal)
                            .ToDictionary(group => group.Key, group => group.First().Value, StringComparer.Ordinal);
                        if (snapshot.Counters?.Count > MaximumCounters)
                            sourceErrors.Add(sourceName + ":counter-limit");
                        if (snapshot.Bytes is < 0 || snapshot.Count is < 0)
                            sourceErrors.Add(sourceName + ":negative-measurement");
                        // Negative measurements become null instead of dropping the component, so
                        // it stays visible while its bad value is excluded.
                        components.Add(snapshot with
                        {
                            Name = Limit(snapshot.Name),
                            Bytes = snapshot.Bytes >= 0 ? snapshot.Bytes : null,
                            Count = snapshot.Count >= 0 ? snapshot.Count : null,
                            Counters = counters
                        });
                    }
                    if (snapshots.Count > remaining)
                        sourceErrors.Add(sourceName + ":component-limit");
                }
                catch (Exception exception) { sourceErrors.Add(sourceName + ":" + exception.GetType().Name); }
            }
            if (_sources.Length > MaximumSources) sourceErrors.Add("source-limit");

            long timestamp = _clock.GetTimestamp();
            double? rate = null;
            // The rate needs both totals and a non-decreasing total since the previous capture:
            // 10,485,760 more bytes over 5 seconds gives 2,097,152 bytes per second. A drop leaves
            // the rate null.
            if (_previous is not null
                && process.TotalAllocatedBytes is { } total
                && _previous.TotalAllocatedBytes is { } previousTotal
                && total >= previousTotal)
            {
                // Elapsed time comes from clock timestamps rather than the snapshot timestamps, so
                // an injected TimeProvider controls both.
                double elapsed = _clock.GetElapsedTime(_previousTimestamp, timestamp).TotalSeconds;
                if (elapsed > 0) rate = (total - previousTotal) / elapsed;
            }

            // Deltas are null on the first capture or when either side is missing. Errors from the
            // process collector and the sources are merged, deduplicated ordinally and capped at
            // 256.
            var result = process with
            {
                Timestamp = _clock.GetUtcNow(),
                AllocationRateBytesPerSecond = rate,
                WorkingSetDeltaBytes = Difference(process.WorkingSetBytes, _previous?.WorkingSetBytes),
                PrivateDeltaBytes = Difference(process.PrivateBytes, _previous?.PrivateBytes),
                ManagedDeltaBytes = Difference(process.ManagedAllocatedBytes, _previous?.ManagedAllocatedBytes),
                Components = components,
                SourceErrors = process.SourceErrors.Concat(sourceErrors).Distinct(StringComparer.Ordinal).Take(MaximumComponents).ToArray()
            };
            _previous = result;
            _previousTimestamp = timestamp;
            return result;
        }
    }

    /// <summary>Captures, logs once and publishes the process plus managed component sample.</summary>
    public ProcessMemorySnapshot SampleAndLog(string reason)
    {
        lock (_sampling)
        {
            // CaptureSnapshot takes the same lock again, which Monitor allows for the thread that
            // already owns it.
            var snapshot = CaptureSnapshot();
            // Peek returns the oldest of up to six retained points, so growth is measured across
            // the last six samples (about three minutes at the default interval) rather than since
            // the previous one.
            var previous = _trend.Count > 0 ? _trend.Peek() : null;
            bool grew = previous is not null && (
                Grew(snapshot.WorkingSetBytes, previous.WorkingSetBytes)
                || Grew(snapshot.PrivateBytes, previous.PrivateBytes)
                || Grew(snapshot.ManagedAllocatedBytes, previous.ManagedAllocatedBytes));
            long sampleTimestamp = _clock.GetTimestamp();
            // Growth raises a warning at most once per five minutes; a sample that grew during the
            // cooldown logs at Information with growthWarning=false.
            bool warning = grew
                && (_lastWarningTimestamp is null
                    || _clock.GetElapsedTime(_lastWarningTimestamp.Value, sampleTimestamp) >= WarningCooldown);
            if (warning) _lastWarningTimestamp = sampleTimestamp;
            _trend.Enqueue(new TrendPoint(snapshot.Timestamp, snapshot.WorkingSetBytes, snapshot.PrivateBytes, snapshot.ManagedAllocatedBytes));
            while (_trend.Count > 6) _trend.Dequeue();

            try
            {
                // Byte figures are shown in MiB (bytes divided by 1,048,576), and the full
                // snapshot and trend are attached as structured objects. Any exception from the
                // logger is swallowed so sampling and the loop continue.
                _logger.Log(warning ? LogLevel.Warning : LogLevel.Information,
                    "[MEMORY] process={ProcessId} sample={SampleId} reason={Reason} " +
                    "working={WorkingSetMiB:F1}MiB private={PrivateMiB:F1}MiB managed={ManagedMiB:F1}MiB " +
                    "deltaWorking={WorkingSetDeltaMiB:F1}MiB deltaPrivate={PrivateDeltaMiB:F1}MiB deltaManaged={ManagedDeltaMiB:F1}MiB " +
                    "allocated={AllocationMiBPerSecond:F2}MiB/s growthWarning={GrowthWarning} " +
                    "snapshot={@Snapshot} recentTrend={@RecentTrend}",
                    Environment.ProcessId, ++_sampleNumber, Limit(reason),
                    MiB(snapshot.WorkingSetBytes), MiB(snapshot.PrivateBytes), MiB(snapshot.ManagedAllocatedBytes),
                    MiB(snapshot.WorkingSetDeltaBytes), MiB(snapshot.PrivateDeltaBytes), MiB(snapshot.ManagedDeltaBytes),
                    snapshot.AllocationRateBytesPerSecond / 1048576d, warning, snapshot, _trend.ToArray());
            }
            catch { }

            return snapshot;
        }
    }

    /// <summary>Starts the idempotent 30s worker; a completed worker can be restarted.</summary>
    public void Start()
    {
        CancellationToken token;
        CancellationTokenSource lifetime;
        lock (_lifecycle)
        {
            // Start after Dispose throws ObjectDisposedException, and a call while a worker is
            // still running does nothing.
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_worker is { IsCompleted: false }) return;
            // Any leftover source belongs to a worker that has already completed, so it is
            // disposed before a fresh one is created.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            // The locals pin this start's source and token, so the worker and continuation keep
            // referring to them after a later restart replaces _cts.
            lifetime = _cts;
            token = _cts.Token;
            _worker = Task.Run(() => RunAsync(token));
            // A surprise shutdown exception is logged in the worker. Release stopped workers so the
            // monitor can be restarted after an ordinary StopAsync, while this guard protects against
            // a Dispose racing the async state transition.
            _worker.ContinueWith(
                completed => ReleaseCompletedWorker(completed, lifetime),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }

    /// <summary>Requests worker cancellation and waits for the final Stop/shutdown sample.</summary>
    public async Task StopAsync()
    {
        Task? worker;
        CancellationTokenSource? lifetime;
        Task? cancellation;
        lock (_lifecycle)
        {
            worker = _worker;
            lifetime = _cts;
            // Cancellation is requested inside the lock so the worker and source read here belong
            // together; the waits happen outside it so Start and the continuation can still take
            // the lock.
            cancellation = lifetime?.CancelAsync();
        }
        // With no worker there is nothing to wait for, and no shutdown sample is taken.
        if (worker is null) return;
        try
        {
            if (cancellation is not null) await cancellation.ConfigureAwait(false);
            // The worker handles its own cancellation and failures and ends with a shutdown
            // sample, so this await normally returns after that final sample is logged.
            await worker.ConfigureAwait(false);
        }
        finally
        {
            // Releasing here means the fields are already cleared when StopAsync returns; the
            // reference checks turn a second release by the continuation into a no-op.
            if (worker.IsCompleted && lifetime is not null)
                ReleaseCompletedWorker(worker, lifetime);
        }
    }

    private void ReleaseCompletedWorker(Task worker, CancellationTokenSource lifetime)
    {
        // Only the exact controlling lifetime may release a successfully stopped worker. A stale
        // continuation must not leave a restarted worker invisible to subsequent Stop/Dispose calls.
        lock (_lifecycle)
        {
            if (!ReferenceEquals(_worker, worker) || !ReferenceEquals(_cts, lifetime)) return;
            _worker = null;
            _cts = null;
            // The source is disposed only after both fields are cleared, so later Start or Stop
            // calls cannot reach it through _cts.
            lifetime.Dispose();
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            // The schema line is written once per monitor instance, because the flag is never
            // reset and restarts skip it.
            if (Interlocked.Exchange(ref _schemaLogged, 1) == 0)
            {
                try
                {
                    _logger.LogInformation(
                        "[MEMORY] schema: summary MiB=1048576 bytes; structured snapshot/components use bytes. " +
                        "managedAllocated is GC.GetTotalMemory(false); GC heap/committed/fragmented/LOH/POH are from " +
                        "the last completed GC; totalAllocated/rate are process-wide managed allocations. Component " +
                        "kinds ManagedPayload, NativeAllocated, NativePayloadEstimate and StateOnly describe different, " +
                        "possibly overlapping scopes. Managed caches are already included in GC memory; UI payload " +
                        "estimates do not prove CPU/GPU attribution. Do not add component values to process totals or " +
                        "infer native memory by subtraction. No GC is initiated.");
                }
                catch { }
            }
            SampleAndLog("startup");
            // The timer runs on the injected clock, so a fake TimeProvider drives the ticks;
            // WaitForNextTickAsync throws OperationCanceledException once ct is cancelled.
            using var timer = new PeriodicTimer(_interval, _clock);
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                SampleAndLog("periodic");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Any other failure ends the loop with a warning, and the finally still writes a
            // shutdown sample, so each run ends with one.
            try { _logger.LogWarning(exception, "[MEMORY] Background sampler stopped."); } catch { }
        }
        finally { SampleAndLog("shutdown"); }
    }

    /// <summary>
    /// A negative value or any exception becomes null, which Difference and MiB then carry through
    /// as a missing figure.
    /// </summary>
    private static long? Available(Func<long> read)
    {
        try { long value = read(); return value >= 0 ? value : null; } catch { return null; }
    }

    /// <summary>
    /// The result is null unless both values are present; 300 MiB now against 100 MiB before gives
    /// +200 MiB.
    /// </summary>
    private static long? Difference(long? current, long? previous) =>
        current is { } value && previous is { } old ? value - old : null;
    /// <summary>
    /// A null or negative difference fails the pattern, so missing data and shrinking memory never
    /// count as growth.
    /// </summary>
    private static bool Grew(long? current, long? previous) => Difference(current, previous) is >= GrowthWarningBytes;
    private static double? MiB(long? bytes) => bytes / 1048576d;
    /// <summary>
    /// Null or empty text becomes "unnamed", and longer text is cut to its first 128 characters.
    /// </summary>
    private static string Limit(string? text) => string.IsNullOrEmpty(text) ? "unnamed" :
        text.Length <= MaximumSources ? text : text[..MaximumSources];

    /// <summary>
    /// A trend point holds only the three totals used by the growth check, plus the time shown in
    /// the logged trend.
    /// </summary>
    private sealed record TrendPoint(DateTimeOffset Timestamp, long? WorkingSetBytes, long? PrivateBytes, long? ManagedAllocatedBytes);

    /// <summary>Requests shutdown without blocking the Avalonia Dispose thread.</summary>
    public void Dispose()
    {
        lock (_lifecycle)
        {
            // Setting the flag makes later Start calls throw; cancellation is started but not
            // awaited, so the worker finishes and logs its shutdown sample on its own.
            _disposed = true;
            _cts?.CancelAsync();
        }
    }

    /// <summary>Cancels and waits for the deterministic background sampler shutdown.</summary>
    public async ValueTask DisposeAsync()
    {
        // The flag is set before stopping, so no Start can launch a new worker while disposal
        // waits.
        lock (_lifecycle) _disposed = true;
        await StopAsync().ConfigureAwait(false);
    }
}
