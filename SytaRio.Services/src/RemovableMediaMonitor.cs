using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;
using System.Management;
using System.Runtime.Versioning;

namespace SytaRio.Services;

public sealed class RemovableMediaMonitor : IRemovableMediaMonitor, IDisposable
{
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan DefaultDebounceDelay = TimeSpan.FromMilliseconds(300);
    private const int DefaultEnumerateTimeoutMs = 4000;
    private readonly object _gate = new();
    private readonly IMediaVolumeEnumerator _enumerator;
    private readonly ILogger<RemovableMediaMonitor> _logger;
    private readonly TimeSpan _pollInterval;
    private readonly TimeSpan _debounceDelay;
    private readonly int _enumerateTimeoutMs;
    // Only one enumeration runs at a time. One that never returns stays the running enumeration,
    // so later checks do not start another sweep behind the same stuck mount.
    private readonly object _enumerationGate = new();
    private Task<Dictionary<string, MediaVolume>?>? _enumeration;
    // Whether the last enumeration's result has been handed to a caller. A finished but unclaimed
    // result is used before another enumeration is started.
    private bool _enumerationConsumed = true;
    // One report per stall, not one per poll.
    private bool _stallReported;
    private readonly List<FileSystemWatcher> _watchers = new();
    private Timer? _pollTimer;
    private Timer? _debounceTimer;
    private ManagementEventWatcher? _wmiWatcher;
    private bool _started;
    private bool _disposed;
    // The first enumeration seeds the list without raising VolumesChanged; otherwise every start
    // would announce every already-mounted volume as if it had just appeared.
    private bool _primed;
    private DateTimeOffset? _lastSuccessfulSnapshotUtc;
    private int _checking;
    private Dictionary<string, MediaVolume> _current = new(MountPathComparer);

    // Mount roots compare case-insensitively on Windows and exactly elsewhere.
    private static StringComparer MountPathComparer =>
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    public event EventHandler<MediaVolumesChangedEventArgs>? VolumesChanged;
    public event EventHandler? SnapshotReady;

    public RemovableMediaMonitor(IMediaVolumeEnumerator enumerator, ILogger<RemovableMediaMonitor> logger)
        : this(enumerator, logger, DefaultPollInterval, DefaultDebounceDelay, DefaultEnumerateTimeoutMs)
    {
    }

    internal RemovableMediaMonitor(
        IMediaVolumeEnumerator enumerator,
        ILogger<RemovableMediaMonitor> logger,
        TimeSpan pollInterval,
        TimeSpan debounceDelay,
        int enumerateTimeoutMs)
    {
        _enumerator = enumerator;
        _logger = logger;
        _pollInterval = pollInterval;
        _debounceDelay = debounceDelay;
        _enumerateTimeoutMs = enumerateTimeoutMs;
    }

    public IReadOnlyList<MediaVolume> CurrentVolumes
    {
        get
        {
            lock (_gate)
            {
                // A copy, so callers can enumerate it without holding the lock while checks
                // replace _current.
                return _current.Values.ToList();
            }
        }
    }

    public bool HasSuccessfulSnapshot
    {
        get
        {
            lock (_gate)
            {
                return _primed;
            }
        }
    }

    public DateTimeOffset? LastSuccessfulSnapshotUtc
    {
        get
        {
            lock (_gate)
            {
                return _lastSuccessfulSnapshotUtc;
            }
        }
    }

    // Deliberately never a fresh enumeration here: that sweep can block behind a disconnecting mount.
    internal IReadOnlyList<MediaVolume>? GetRecentSnapshot(TimeSpan maxAge)
    {
        lock (_gate)
        {
            var last = _lastSuccessfulSnapshotUtc;
            // Strictly younger than maxAge: with maxAge 5 s, a snapshot exactly 5 s old returns
            // null. Also null before any successful snapshot.
            return last is not null && DateTimeOffset.UtcNow - last.Value < maxAge
                ? _current.Values.ToArray()
                : null;
        }
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_started || _disposed)
            {
                return;
            }

            _started = true;
            _current = new Dictionary<string, MediaVolume>(MountPathComparer);
            _primed = false;
            // Created disarmed; only ScheduleCheck arms it.
            _debounceTimer = new Timer(_ => Check(), null, Timeout.Infinite, Timeout.Infinite);
            // A due time of zero runs the first check at once, which primes the volume list.
            _pollTimer = new Timer(_ => Check(), null, TimeSpan.Zero, _pollInterval);
        }

        if (OperatingSystem.IsWindows())
        {
            SetupWindowsWmiWatcher();
        }
        else
        {
            SetupUnixWatchers();
        }
    }

    [SupportedOSPlatform("windows")]
    private void SetupWindowsWmiWatcher()
    {
        try
        {
            var query = new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent");
            _wmiWatcher = new ManagementEventWatcher(query);
            // Raised on a WMI thread; it only schedules a check, so the handler never waits on an
            // enumeration.
            _wmiWatcher.EventArrived += (_, _) => ScheduleCheck();
            _wmiWatcher.Start();
        }
        catch (Exception ex)
        {
            // Without WMI, changes are still picked up by the poll, at most one poll interval
            // late.
            _logger.LogDebug(ex, "[MEDIA] WMI volume-change watcher unavailable; relying on the poll.");
        }
    }

    // Whether this call's enumeration produced the snapshot. A call that returns false must leave
    // the current state alone: folding an empty dictionary in on every poll during a slow or
    // stuck enumeration would announce every mounted volume as removed.
    //
    // The wait is bounded so a mount that stops answering cannot stop all further detection.
    // When the wait times out, the next enumeration is NOT launched on top: later checks return
    // without a snapshot while it runs and pick up its result once it finishes.
    private bool TrySnapshot(out Dictionary<string, MediaVolume> snapshot)
    {
        Task<Dictionary<string, MediaVolume>?> enumeration;
        lock (_enumerationGate)
        {
            var running = _enumeration;
            if (running is not null)
            {
                if (!running.IsCompleted)
                {
                    ReportStallOnce();
                    snapshot = EmptySnapshot();
                    return false;
                }

                // An enumeration that finished but whose caller gave up before it did: its result
                // is still the freshest.
                if (!_enumerationConsumed && running.IsCompletedSuccessfully)
                {
                    _enumerationConsumed = true;
                    _stallReported = false;
                    snapshot = running.Result ?? EmptySnapshot();
                    // A null result means the enumerator reported failure, which counts as no
                    // snapshot.
                    return running.Result is not null;
                }
            }

            enumeration = Task.Run(() =>
            {
                if (!_enumerator.TryEnumerateVolumes(out var volumes))
                {
                    return null;
                }
                // An explicit comparer, not StringComparer.Ordinal: the per-platform choice lives in
                // one place.
                var snapshot = new Dictionary<string, MediaVolume>(MountPathComparer);
                foreach (var volume in volumes)
                {
                    // If two volumes report the same path, the later one wins.
                    snapshot[volume.Path] = volume;
                }
                return snapshot;
            });
            _enumeration = enumeration;
            _enumerationConsumed = false;
        }

        try
        {
            // Wait throws if the enumeration faulted, which lands in the catch below. On timeout
            // _enumerationConsumed stays false, so a later call collects the result once the task
            // completes.
            if (enumeration.Wait(_enumerateTimeoutMs))
            {
                lock (_enumerationGate)
                {
                    _enumerationConsumed = true;
                    _stallReported = false;
                }
                // A null result means TryEnumerateVolumes returned false; returning false leaves
                // the current volumes untouched.
                snapshot = enumeration.Result ?? EmptySnapshot();
                return enumeration.Result is not null;
            }

            _logger.LogDebug("[MEDIA] Volume enumeration timed out; keeping the last snapshot.");
        }
        catch (Exception ex)
        {
            lock (_enumerationGate)
            {
                _enumerationConsumed = true;
            }
            _logger.LogWarning(ex, "[MEDIA] Failed to enumerate volumes.");
        }

        snapshot = EmptySnapshot();
        return false;
    }

    private void ReportStallOnce()
    {
        // Called only under _enumerationGate, which also guards _stallReported; any collected
        // result clears it so the next stall is reported again.
        if (_stallReported)
        {
            return;
        }

        _stallReported = true;
        _logger.LogWarning(
            "[MEDIA] A volume enumeration has not returned; detection is paused until it does. " +
            "A mount that stopped answering is the usual cause.");
    }

    // A stalled sweep is not an empty drive list, and must not read as one.
    private static Dictionary<string, MediaVolume> EmptySnapshot()
        => new(MountPathComparer);

    public void RequestRefresh()
    {
        ScheduleCheck();
    }

    private void ScheduleCheck()
    {
        lock (_gate)
        {
            if (_disposed || _debounceTimer is null)
            {
                return;
            }

            // Each event pushes the one-shot timer back, so a burst of notices yields a single
            // check one debounce delay after the last of them.
            _debounceTimer.Change(_debounceDelay, Timeout.InfiniteTimeSpan);
        }
    }

    private void Check()
    {
        // Both timers run Check on the thread pool and can overlap; a check arriving while another
        // runs is dropped rather than queued, since the running one will see the same drive list.
        if (Interlocked.Exchange(ref _checking, 1) == 1)
        {
            return;
        }

        try
        {
            // Taken before the sweep, so the recorded time is when this check began, not when its
            // enumeration finished.
            var timeUtc = DateTimeOffset.UtcNow;
            if (!TrySnapshot(out var next))
            {
                return;
            }
            Dictionary<string, MediaVolume>? previous;
            lock (_gate)
            {
                // A check that finishes after Dispose drops its result without touching state or
                // raising events.
                if (_disposed)
                {
                    return;
                }

                // The first successful snapshot only primes the state and raises SnapshotReady;
                // diffs start from the second.
                previous = _primed ? _current : null;
                _primed = true;
                _current = next;
                _lastSuccessfulSnapshotUtc = timeUtc;
            }

            if (previous is null)
            {
                SnapshotReady?.Invoke(this, EventArgs.Empty);
                return;
            }

            // A path that stays but now holds a different volume counts as both mounted and
            // unmounted, so a card swapped in the same slot is reported as one removal and one
            // insertion.
            var mounted = next
                .Where(kv => !previous.TryGetValue(kv.Key, out var existing) || IsDifferentVolume(existing, kv.Value))
                .Select(kv => kv.Value)
                .ToList();
            var unmounted = previous
                .Where(kv => !next.TryGetValue(kv.Key, out var existing) || IsDifferentVolume(kv.Value, existing))
                .Select(kv => kv.Value)
                .ToList();
            // No event and no log line when nothing changed, so the two-second poll stays quiet.
            if (mounted.Count == 0 && unmounted.Count == 0)
            {
                return;
            }

            _logger.LogInformation(
                "[MEDIA] Volumes changed. Mounted={Mounted}; Unmounted={Unmounted}",
                string.Join(", ", mounted.Select(v => v.Path)),
                string.Join(", ", unmounted.Select(v => v.Path)));
            VolumesChanged?.Invoke(this, new MediaVolumesChangedEventArgs
            {
                Mounted = mounted,
                Unmounted = unmounted,
                Current = next.Values.ToList()
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[MEDIA] Volume change check failed.");
        }
        finally
        {
            Interlocked.Exchange(ref _checking, 0);
        }
    }

    // When both sides carry a mounted volume id it decides alone; otherwise the stable ids decide.
    // With neither on both sides, the volumes are treated as the same.
    private static bool IsDifferentVolume(MediaVolume previous, MediaVolume current)
    {
        // The arguments are compared symmetrically, so their order at the call sites does not
        // matter. Mounted ids compare exactly and stable ids case-insensitively.
        if (previous.MountedVolumeId is { } pm && current.MountedVolumeId is { } cm)
        {
            return !string.Equals(pm, cm, StringComparison.Ordinal);
        }
        if (previous.StableId is { } ps && current.StableId is { } cs)
        {
            return !string.Equals(ps, cs, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    private void SetupUnixWatchers()
    {
        foreach (var (parent, _) in MediaVolumeEnumerator.GetUnixMountParents())
        {
            try
            {
                if (!Directory.Exists(parent))
                {
                    continue;
                }

                // Watch every mount parent recursively so mounts below a per-user level are seen;
                // deeper churn raises extra checks that the debounce absorbs.
                var watcher = new FileSystemWatcher(parent)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.DirectoryName
                };
                watcher.Created += OnWatcherEvent;
                watcher.Deleted += OnWatcherEvent;
                watcher.Renamed += OnWatcherEvent;
                watcher.Error += OnWatcherError;
                watcher.EnableRaisingEvents = true;
                lock (_gate)
                {
                    // Registration is checked under the lock so a watcher created while Dispose
                    // runs is not left running after _watchers has been cleared.
                    if (_disposed)
                    {
                        watcher.Dispose();
                        return;
                    }
                    _watchers.Add(watcher);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "[MEDIA] Could not watch mount parent {Parent}.", parent);
            }
        }
    }

    private void OnWatcherEvent(object sender, FileSystemEventArgs e)
    {
        ScheduleCheck();
    }

    private void OnWatcherEvent(object sender, RenamedEventArgs e)
    {
        ScheduleCheck();
    }

    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        // An error can mean notifications were lost; a full check rebuilds the picture from the
        // drive list.
        ScheduleCheck();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Set under the lock so ScheduleCheck and watcher registration stop before the timers
            // and watchers are torn down outside it.
            _disposed = true;
        }

        _pollTimer?.Dispose();
        _debounceTimer?.Dispose();
        if (OperatingSystem.IsWindows() && _wmiWatcher is not null)
        {
            try
            {
                _wmiWatcher.Stop();
                _wmiWatcher.Dispose();
            }
            catch
            {
            }
        }

        foreach (var watcher in _watchers)
        {
            try
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            catch
            {
            }
        }

        _watchers.Clear();
    }
}
