/*
 * Limits concurrent heavy work in two buckets, raw and non-raw, by giving each caller a first-come
 * ticket in its bucket and admitting it only when its ticket is next and the bucket has a free
 * slot. A background monitor samples this process's CPU use once a second. After two consecutive
 * samples above or below thresholds chosen by resource kind, it moves the shared total slot target
 * by one, staying between MinimumSlots and MaximumSlots. When both buckets have work, the total is
 * split by a pressure estimate built from counts that callers feed in through ReportCompleted.
 * Callers await AcquireAsync and dispose the returned handle to free the slot; one lock guards all
 * counters.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SytaRio.Data;

public sealed class AdaptiveHeavyWorkLimiter : IDisposable
{
    public int MinimumSlots { get; }

    public int MaximumSlots { get; }

    /// <summary>
    /// The ticket is reserved before waiting, so order is fixed at call time, and each admission
    /// attempt is re-polled every 50 ms. On cancellation or any other exception, the ticket is
    /// recorded as abandoned so later tickets in the same bucket are not stuck behind it.
    /// </summary>
    public async Task<IDisposable> AcquireAsync(HeavyWorkBucket bucket, CancellationToken ct)
    {
        var ticket = ReserveTicket(bucket);
        try {
            while (true) {
                ct.ThrowIfCancellationRequested();
                if (TryAcquire(bucket, ticket)) return new Releaser(this, bucket);
                await Task.Delay(50, ct);
            }
        }
        catch {
            AbandonTicket(bucket, ticket);
            throw;
        }
    }

    /// <summary>
    /// Cancels the monitor and blocks until it ends, swallowing its exceptions; the token source is
    /// disposed only after the loop can no longer read it.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        try { _monitorTask.GetAwaiter().GetResult(); } catch (OperationCanceledException) { } catch { }
        finally { _cts.Dispose(); }
    }

    /// <summary>
    /// Completion counts drive only the split between buckets, not slot release, and are capped at
    /// each bucket's total so extra reports cannot push the remaining count below zero.
    /// </summary>
    public void ReportCompleted(HeavyWorkBucket bucket)
    {
        lock (_sync)
        {
            switch (bucket)
            {
                case HeavyWorkBucket.Raw when _completedRaw < _rawTotal:
                    _completedRaw++;
                    break;
                case HeavyWorkBucket.NonRaw when _completedNonRaw < _nonRawTotal:
                    _completedNonRaw++;
                    break;
            }
        }
    }

    private const int MinimumHeavySlots = 2;

    private readonly string _folderPath;
    private readonly ILogger _logger;
    private readonly ResourceKind _resourceKind;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _sync = new();
    private readonly Process _process = Process.GetCurrentProcess();
    private readonly int _rawTotal;
    private readonly int _nonRawTotal;
    private readonly bool _hasRaw;
    private readonly bool _hasNonRaw;
    private readonly bool _hasMixedContent;
    /// <summary>
    /// Start time for completion rates: completed items divided by seconds since construction.
    /// </summary>
    private readonly long _startedAtTicks = Stopwatch.GetTimestamp();
    private readonly Task _monitorTask;
    /// <summary>
    /// Total slots across both buckets; it starts at MinimumSlots and only the monitor changes it.
    /// </summary>
    private int _targetTotalSlots;
    private int _activeRaw;
    private int _activeNonRaw;
    private int _completedRaw;
    private int _completedNonRaw;
    /// <summary>
    /// Per bucket, the issued counter minus the serving counter is the length of the waiting queue.
    /// </summary>
    private long _nextIssuedRawTicket;
    private long _nextIssuedNonRawTicket;
    private long _nextServingRawTicket;
    private long _nextServingNonRawTicket;
    /// <summary>
    /// Abandoned tickets are dropped once the serving counter reaches them.
    /// </summary>
    private readonly HashSet<long> _abandonedRawTickets = new();
    private readonly HashSet<long> _abandonedNonRawTickets = new();

    public AdaptiveHeavyWorkLimiter(
        string folderPath,
        ILogger logger,
        ResourceKind resourceKind,
        int rawTotal,
        int nonRawTotal,
        int maxTotalSlots)
    {
        _folderPath = folderPath;
        _logger = logger;
        _resourceKind = resourceKind;
        // Negative totals clamp to zero, which marks that bucket as having no content.
        _rawTotal = Math.Max(0, rawTotal);
        _nonRawTotal = Math.Max(0, nonRawTotal);
        _hasRaw = _rawTotal > 0;
        _hasNonRaw = _nonRawTotal > 0;
        _hasMixedContent = _hasRaw && _hasNonRaw;
        // MaximumSlots is at least 2, so MinimumSlots is always 2; for example maxTotalSlots 1
        // gives 2 and 2, while 8 gives 8 and 2.
        MaximumSlots = Math.Max(MinimumHeavySlots, maxTotalSlots);
        MinimumSlots = Math.Min(MinimumHeavySlots, MaximumSlots);
        _targetTotalSlots = MinimumSlots;
        LogSlotTargets("start");
        // With no room between the bounds the target can never move, so no monitor is started.
        _monitorTask = MaximumSlots > MinimumSlots ? Task.Run(MonitorAsync) : Task.CompletedTask;
    }

    private long ReserveTicket(HeavyWorkBucket bucket)
    {
        lock (_sync)
        {
            return bucket switch
            {
                HeavyWorkBucket.Raw => _nextIssuedRawTicket++,
                HeavyWorkBucket.NonRaw => _nextIssuedNonRawTicket++,
                _ => 0
            };
        }
    }

    private void AbandonTicket(HeavyWorkBucket bucket, long ticket)
    {
        lock (_sync)
        {
            if (bucket == HeavyWorkBucket.Raw) _abandonedRawTickets.Add(ticket);
            else if (bucket == HeavyWorkBucket.NonRaw) _abandonedNonRawTickets.Add(ticket);
        }
    }

    /// <summary>
    /// Abandoned tickets at the head of both queues are skipped first, e.g. tickets 0,1,2 with 1
    /// abandoned: after 0 is admitted, serving moves past 1 to 2. A caller whose ticket is not next
    /// is refused even when slots are free, which keeps strict FIFO. Limits are recomputed on every
    /// attempt, so they follow completions and target changes. When a limit drops below the active
    /// count, no holder is evicted; new callers wait until releases bring it under.
    /// </summary>
    private bool TryAcquire(HeavyWorkBucket bucket, long ticket)
    {
        lock (_sync)
        {
            while (_abandonedRawTickets.Remove(_nextServingRawTicket)) _nextServingRawTicket++;
            while (_abandonedNonRawTickets.Remove(_nextServingNonRawTicket)) _nextServingNonRawTicket++;
            var (rawLimit, nonRawLimit) = GetSlotTargets_NoLock();
            switch (bucket)
            {
                case HeavyWorkBucket.Raw:
                    if (ticket != _nextServingRawTicket || rawLimit <= 0 || _activeRaw >= rawLimit) return false;
                    _activeRaw++;
                    _nextServingRawTicket++;
                    return true;
                case HeavyWorkBucket.NonRaw:
                    if (ticket != _nextServingNonRawTicket || nonRawLimit <= 0 || _activeNonRaw >= nonRawLimit) return false;
                    _activeNonRaw++;
                    _nextServingNonRawTicket++;
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// A release at zero active is ignored, so the counts never go negative.
    /// </summary>
    private void Release(HeavyWorkBucket bucket)
    {
        lock (_sync)
        {
            switch (bucket)
            {
                case HeavyWorkBucket.Raw when _activeRaw > 0:
                    _activeRaw--;
                    break;
                case HeavyWorkBucket.NonRaw when _activeNonRaw > 0:
                    _activeNonRaw--;
                    break;
            }
        }
    }

    /// <summary>
    /// Callers must already hold _sync. If one bucket has finished, the other gets the whole
    /// target, capped at its remaining count but never below 1.
    /// </summary>
    private (int RawLimit, int NonRawLimit) GetSlotTargets_NoLock()
    {
        if (_hasMixedContent)
        {
            var rawRemaining = Math.Max(0, _rawTotal - _completedRaw);
            var nonRawRemaining = Math.Max(0, _nonRawTotal - _completedNonRaw);
            if (rawRemaining == 0) return (0, Math.Min(_targetTotalSlots, Math.Max(1, nonRawRemaining)));
            if (nonRawRemaining == 0) return (Math.Min(_targetTotalSlots, Math.Max(1, rawRemaining)), 0);

            // Each bucket starts with one slot. Each extra slot goes to the higher pressure, then
            // to the larger remaining count, then to non-raw. For example, with a target of 4, raw
            // has 100 left at 2/s (pressure 50) and non-raw has 10 left at 1/s (pressure 10). Raw
            // wins the first extra slot (pressure falls to 25) and the second as well, giving
            // (3,1).
            var rawAssigned = 1;
            var nonRawAssigned = 1;
            var extraSlots = Math.Max(0, _targetTotalSlots - 2);
            for (var i = 0; i < extraSlots; i++)
            {
                // Elapsed time is floored at one second so early completions do not inflate the
                // rate.
                var elapsedSeconds = Math.Max(1.0, Stopwatch.GetElapsedTime(_startedAtTicks, Stopwatch.GetTimestamp()).TotalSeconds);
                var rawPressure = CalculatePressure(_completedRaw, _rawTotal, rawRemaining, rawAssigned, elapsedSeconds);
                var nonRawPressure = CalculatePressure(_completedNonRaw, _nonRawTotal, nonRawRemaining, nonRawAssigned, elapsedSeconds);
                if (rawPressure > nonRawPressure) rawAssigned++;
                else if (nonRawPressure > rawPressure) nonRawAssigned++;
                else if (rawRemaining > nonRawRemaining) rawAssigned++;
                else nonRawAssigned++;
            }
            return (rawAssigned, nonRawAssigned);
        }

        // With one kind of content, that bucket gets the whole target; with none, both limits are
        // zero and no acquire can succeed.
        if (_hasRaw) return (_targetTotalSlots, 0);
        if (_hasNonRaw) return (0, _targetTotalSlots);
        return (0, 0);
    }

    private async Task MonitorAsync()
    {
        // CPU is measured as the difference between successive samples of the process's total
        // processor time.
        var previousCpu = _process.TotalProcessorTime;
        var previousTicks = Stopwatch.GetTimestamp();
        var lowCpuStreak = 0;
        var highCpuStreak = 0;
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                await Task.Delay(SampleInterval, _cts.Token);
                var currentCpu = _process.TotalProcessorTime;
                var currentTicks = Stopwatch.GetTimestamp();
                var elapsed = Stopwatch.GetElapsedTime(previousTicks, currentTicks);
                var cpuDelta = currentCpu - previousCpu;
                previousCpu = currentCpu;
                previousTicks = currentTicks;
                // A non-positive interval would divide by zero, so that sample is skipped.
                if (elapsed <= TimeSpan.Zero) continue;

                // Normalised across all cores: 2 s of CPU in 1 s on 4 cores gives 50%.
                var cpuPercent = cpuDelta.TotalMilliseconds / (elapsed.TotalMilliseconds * Math.Max(1, Environment.ProcessorCount)) * 100.0;
                int? changedTarget = null;
                lock (_sync)
                {
                    // A sample between the two thresholds resets both streaks. A change also
                    // resets its streak, so the next step needs two more samples.
                    if (cpuPercent >= GetHighCpuThreshold(_resourceKind))
                    {
                        highCpuStreak++;
                        lowCpuStreak = 0;
                        if (highCpuStreak >= 2 && _targetTotalSlots > MinimumSlots)
                        {
                            _targetTotalSlots--;
                            highCpuStreak = 0;
                            changedTarget = _targetTotalSlots;
                        }
                    }
                    else if (cpuPercent <= GetLowCpuThreshold(_resourceKind))
                    {
                        lowCpuStreak++;
                        highCpuStreak = 0;
                        if (lowCpuStreak >= 2 && _targetTotalSlots < MaximumSlots)
                        {
                            _targetTotalSlots++;
                            lowCpuStreak = 0;
                            changedTarget = _targetTotalSlots;
                        }
                    }
                    else
                    {
                        lowCpuStreak = 0;
                        highCpuStreak = 0;
                    }
                }

                // LogSlotTargets takes the lock itself, so it is called after this block has
                // released it.
                if (changedTarget.HasValue) LogSlotTargets("adjust", cpuPercent);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Limits and counters are read under the lock, so the logged line is one consistent snapshot.
    /// </summary>
    private void LogSlotTargets(string reason, double? cpuPercent = null)
    {
        lock (_sync)
        {
            var (rawLimit, nonRawLimit) = GetSlotTargets_NoLock();
            _logger.LogInformation(
                "[SCAN-SLOTS] folder={FolderPath}; reason={Reason}; cpu={CpuPercent}; total={TotalSlots}; raw={RawSlots}; nonRaw={NonRawSlots}; activeRaw={ActiveRaw}; activeNonRaw={ActiveNonRaw}; rawProgress={RawCompleted}/{RawTotal}; nonRawProgress={NonRawCompleted}/{NonRawTotal}",
                _folderPath,
                reason,
                cpuPercent.HasValue ? cpuPercent.Value.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) : "n/a",
                _targetTotalSlots,
                rawLimit,
                nonRawLimit,
                _activeRaw,
                _activeNonRaw,
                _completedRaw,
                _rawTotal,
                _completedNonRaw,
                _nonRawTotal);
        }
    }

    /// <summary>
    /// A zero total counts as fully done, and the ratio is clamped to the range 0 to 1.
    /// </summary>
    private static double CalculateProgress(int completed, int total)
    {
        if (total <= 0) return 1;
        return Math.Clamp((double)completed / total, 0, 1);
    }

    private static double CalculatePressure(int completed, int total, int remaining, int assignedSlots, double elapsedSeconds)
    {
        // A bucket with nothing left loses every pressure comparison.
        if (remaining <= 0) return double.NegativeInfinity;
        var safeAssigned = Math.Max(1, assignedSlots);
        // With a known rate, pressure is estimated seconds to finish per assigned slot.
        if (completed > 0 && elapsedSeconds > 0)
        {
            var rate = completed / elapsedSeconds;
            if (rate > 0) return (remaining / rate) / safeAssigned;
        }

        // Before any completion, progress is 0, so pressure is remaining divided by slots; for
        // example, 30 left on 2 slots gives 15.
        var progress = CalculateProgress(completed, total);
        return (1.0 - progress) * Math.Max(1, remaining) / safeAssigned;
    }

    /// <summary>
    /// Percent of whole-machine CPU at or below which the target may grow.
    /// </summary>
    private static double GetLowCpuThreshold(ResourceKind resourceKind)
    {
        return resourceKind switch
        {
            ResourceKind.Network => 25,
            ResourceKind.Removable => 30,
            _ => 35
        };
    }

    /// <summary>
    /// Percent at or above which the target may shrink.
    /// </summary>
    private static double GetHighCpuThreshold(ResourceKind resourceKind)
    {
        return resourceKind switch
        {
            ResourceKind.Network => 60,
            ResourceKind.Removable => 65,
            _ => 75
        };
    }

    private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(1);

    private sealed class Releaser(AdaptiveHeavyWorkLimiter owner, HeavyWorkBucket bucket) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // Interlocked makes sure Release runs once, even on repeated or concurrent disposal.
            if (Interlocked.Exchange(ref _released, 1) == 0) owner.Release(bucket);
        }
    }
}
