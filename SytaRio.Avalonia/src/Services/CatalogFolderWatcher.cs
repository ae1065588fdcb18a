using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Core.Interfaces;

namespace SytaRio.App.Avalonia.Services;

/// <summary>
/// Watches the active catalog's root folder (incl. subfolders) for external file changes and
/// debounces them into a single re-scan callback, so files added/deleted/renamed outside the app
/// appear in (or vanish from) the catalog without a manual re-scan. Self-writes are filtered via
/// <see cref="ICatalogService.IsSelfWrite"/>; a caller about to do a bulk file operation should wrap
/// it in <see cref="BeginSuppression"/> to guarantee no refresh fires mid-operation regardless of the
/// per-path filter's timing window.
/// </summary>
public sealed class CatalogFolderWatcher : IDisposable
{
    /// <summary>
    /// Each event restarts the 500 ms wait, and a rescan also waits until 2 s have passed since the
    /// previous one. Example: last rescan at t=0 and the final event at t=0.3 s; the debounce ends
    /// at 0.8 s, then waits another 1.2 s and fires at t=2.0 s.
    /// </summary>
    private static readonly TimeSpan DebounceDelay = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan MinRescanInterval = TimeSpan.FromSeconds(2);
    private const long SuppressionTrailingGraceMs = 1000;

    private readonly ICatalogService _catalogService;
    private readonly Action<string> _onExternalChange;
    private readonly object _gate = new();

    private FileSystemWatcher? _watcher;
    private string? _watchedFolder;
    private CancellationTokenSource? _debounceCts;
    private long _lastInvokeTick;
    // A count, not a boolean: with debounced async runs two overlapping scans can await
    // BeginSuppression concurrently, and a plain flag would let the first scan's dispose clear the
    // flag while the second scan is still mutating the folder (also resetting its trailing grace
    // window below).
    private int _suppressionCount;
    private long _suppressedUntilTick;

    public CatalogFolderWatcher(ICatalogService catalogService, Action<string> onExternalChange)
    {
        _catalogService = catalogService;
        _onExternalChange = onExternalChange;
    }

    /// <summary>
    /// Suppresses watcher-triggered refreshes until the returned scope is disposed. Any pending
    /// debounced refresh is cancelled up front, so the caller plus its single post-operation re-scan
    /// are the only sources of a re-scan during the scope. A short trailing grace window after release
    /// also blocks a refresh that was already racing the scope's dispose (it may have checked the gate
    /// just before the suppression ended).
    /// </summary>
    public IDisposable BeginSuppression()
    {
        // Counted before the pending refresh is cancelled, so an event arriving in between already
        // sees suppression and schedules nothing new.
        Interlocked.Increment(ref _suppressionCount);
        lock (_gate)
        {
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = null;
        }

        return new SuppressionScope(this);
    }

    private void ReleaseSuppression()
    {
        // Only the last open scope starts the grace window; releasing a nested scope leaves
        // suppression active. The Exchange pulls the count back to zero if it ever drops below.
        if (Interlocked.Decrement(ref _suppressionCount) <= 0)
        {
            Interlocked.Exchange(ref _suppressionCount, 0);
            // Example: the last scope ends at tick T, and events are dropped until T+1000.
            Volatile.Write(ref _suppressedUntilTick, Environment.TickCount64 + SuppressionTrailingGraceMs);
        }
    }

    private bool IsSuppressed()
        => Volatile.Read(in _suppressionCount) > 0 || Environment.TickCount64 < Volatile.Read(in _suppressedUntilTick);

    public void Watch(string folderPath)
    {
        // Stopping first means re-watching never leaves two watchers raising events, and any
        // pending refresh for the old folder is cancelled.
        Stop();

        // A missing folder leaves the watcher stopped, with no error.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            return;
        }

        try
        {
            var watcher = new FileSystemWatcher(folderPath)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            watcher.Changed += OnChanged;
            watcher.Created += OnChanged;
            watcher.Deleted += OnChanged;
            watcher.Renamed += OnRenamed;
            watcher.Error += OnError;
            watcher.EnableRaisingEvents = true;
            _watcher = watcher;
            _watchedFolder = folderPath;
        }
        catch (Exception ex)
        {
            // A start failure is only logged; the watcher stays stopped until Watch is called
            // again.
            Serilog.Log.Warning(ex, "Failed to start catalog folder watcher for {Folder}", folderPath);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = null;
        }

        // Clearing _watchedFolder makes an already-running debounce skip its callback.
        var watcher = _watcher;
        _watcher = null;
        _watchedFolder = null;
        if (watcher is null)
        {
            return;
        }

        try
        {
            // Raising is turned off before unsubscribing and disposing, so no handler runs on a
            // half-torn-down watcher.
            watcher.EnableRaisingEvents = false;
            watcher.Changed -= OnChanged;
            watcher.Created -= OnChanged;
            watcher.Deleted -= OnChanged;
            watcher.Renamed -= OnRenamed;
            watcher.Error -= OnError;
            watcher.Dispose();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to stop catalog folder watcher.");
        }
    }

    private void OnChanged(object sender, FileSystemEventArgs e) => HandleChange(e.FullPath);

    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        // Both sides are checked, so a rename into or out of an internal or self-written path is
        // judged on each path separately.
        HandleChange(e.OldFullPath);
        HandleChange(e.FullPath);
    }

    private void OnError(object sender, ErrorEventArgs e)
    {
        // The OS watcher overflowed or lost track; restart it so a later event still fires.
        Serilog.Log.Warning(e.GetException(), "Catalog folder watcher error; restarting.");
        var folder = _watchedFolder;
        if (!string.IsNullOrWhiteSpace(folder))
        {
            // Watch calls Stop, which also cancels any pending refresh. The error itself schedules
            // no rescan.
            Watch(folder);
        }
    }

    private void HandleChange(string fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath))
        {
            return;
        }

        // Skip the app-internal artifact folders inside the catalog folder regardless of suppression
        // state: changes the app makes there must not trigger a catalog re-scan.
        if (IsAppInternalArtifact(fullPath))
        {
            return;
        }

        // Independent of the debounce below: never schedule a refresh while a bulk file operation is
        // mid-flight, even if its end-of-scope grace window has lapsed.
        if (IsSuppressed())
        {
            return;
        }

        // Ignore the events this app's own file operations just generated.
        if (_catalogService.IsSelfWrite(fullPath))
        {
            return;
        }

        ScheduleRefresh();
    }

    private static bool IsAppInternalArtifact(string fullPath)
    {
        foreach (var segment in fullPath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Matches a ".sytario…" segment at any depth of the full path, including folders
            // above the catalog root.
            if (segment.StartsWith(".sytario", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private void ScheduleRefresh()
    {
        CancellationToken token;
        lock (_gate)
        {
            // Each new event cancels the previous wait, so only the last event of a burst reaches
            // the callback.
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = new CancellationTokenSource();
            token = _debounceCts.Token;
        }

        // Fire-and-forget: cancellation and callback exceptions are handled inside.
        _ = DebounceThenInvokeAsync(token);
    }

    private async Task DebounceThenInvokeAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(DebounceDelay, token).ConfigureAwait(false);

            // _lastInvokeTick starts at 0, so the first rescan normally waits only the debounce
            // delay.
            var elapsed = Environment.TickCount64 - Volatile.Read(in _lastInvokeTick);
            var remaining = (long)MinRescanInterval.TotalMilliseconds - elapsed;
            if (remaining > 0)
            {
                // Task.Delay takes an int number of milliseconds, so the wait is capped to that
                // range.
                await Task.Delay((int)Math.Min(remaining, int.MaxValue), token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Checked again because Stop may have run during the waits.
        var folder = _watchedFolder;
        if (token.IsCancellationRequested || string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        // Stamped before the callback, so the 2 s spacing counts from when a rescan starts.
        Volatile.Write(ref _lastInvokeTick, Environment.TickCount64);
        try
        {
            // Runs on a thread-pool thread; the callback must marshal to the UI thread itself.
            _onExternalChange(folder);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Catalog folder watcher refresh callback failed.");
        }
    }

    public void Dispose() => Stop();

    private sealed class SuppressionScope : IDisposable
    {
        private CatalogFolderWatcher? _owner;

        public SuppressionScope(CatalogFolderWatcher owner) => _owner = owner;

        /// <summary>
        /// Exchange makes repeated Dispose calls release the suppression only once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.ReleaseSuppression();
    }
}
