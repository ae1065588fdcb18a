using System.Diagnostics;
using System.Threading;

namespace SytaRio.App.Avalonia.Services;

// Turns a freeze caught "in the wild" into evidence.
//
// A background thread, independent of the UI thread and of the managed thread pool, posts a
// beat every 500 ms and measures how long it takes to be answered. When the answer
// takes longer than 1.5 s it logs once, with a snapshot of the pool and a SHORT window of
// recent breadcrumbs from UI code (the per-container attach for example).
//
// Cheap: when nothing is frozen the thread sleeps between beats and the UI thread only
// does the per-beat Post callback, so none of this disturbs the very thing being measured.
public static class UiStallWatchdog
{
    private const int BeatMs = 500;
    private const int StallThresholdMs = 1500;
    private const int TrailCapacity = 64;
    private const int TrailWindowMs = 4000;

    // Ring buffer of breadcrumbs. Marks are appended under a lock and read by the watchdog
    // thread only when a beat comes back late.
    private static readonly object TrailGate = new();
    /// <summary>
    /// Fixed-size ring buffer. trailNext is the next write position, and trailCount stops growing
    /// at TrailCapacity, after which the oldest marks are overwritten.
    /// </summary>
    private static readonly (long Tick, string Name, int Thread)[] Trail = new (long, string, int)[TrailCapacity];
    private static int trailNext;
    private static int trailCount;

    // Breadcrumbs from UI code. Whatever the reason for a freeze, the few seconds before it are
    // the timeline worth reading.
    public static void Mark(string name)
    {
        lock (TrailGate)
        {
            Trail[trailNext] = (Stopwatch.GetTimestamp(), name, Environment.CurrentManagedThreadId);
            trailNext = (trailNext + 1) % TrailCapacity;
            if (trailCount < TrailCapacity)
                trailCount++;
        }
    }

    // Fire time of the beat currently outstanding, 0 while UI thread is keeping up
    private static long beatPostedAt;

    // Timestamp of the UI thread's most recent answer to a beat
    private static long lastAnswerTick;
    private static volatile bool stopping;
    private static Thread? watchdog;

    public static void Start()
    {
        // Not thread-safe; a race between two callers could start two threads. A call after Stop
        // does not restart the watchdog.
        if (watchdog is not null)
            return;

        // A dedicated thread (not a Task), so it keeps beating while the thread pool is starved
        watchdog = new Thread(Run) { IsBackground = true, Name = "UiStallWatchdog", Priority = ThreadPriority.AboveNormal };
        watchdog.Start();
    }

    // Sets a flag the watchdog checks before each beat. Process exit takes a background thread anyway
    public static void Stop() => stopping = true;

    // Runs on its own thread. Every BeatMs it checks the outstanding beat; once that one is answered
    // it posts a new tiny callback at Normal priority. A stall is reported once when it passes the
    // threshold and once more when the UI thread answers again. Single threaded:
    // the thread and reporter are one and the same, so the state machine can stay unsynchronized.
    private static void Run()
    {
        var reported = false;
        long postedTick = 0;
        // Stop takes effect after at most one BeatMs sleep.
        while (!stopping)
        {
            try
            {
                Thread.Sleep(BeatMs);

                // A beat that no UI iteration has collected yet is almost certainly stuck
                var posted = Interlocked.Read(ref beatPostedAt);
                // Zero means the previous beat has been answered. Only then is a new beat posted,
                // so at most one beat is ever queued on the dispatcher.
                if (posted == 0)
                {
                    if (reported)
                    {
                        // The duration is measured from the stalled beat's post time to the UI
                        // thread's answer, not to when this loop notices it. The estimate is
                        // therefore accurate to the answer, not to the beat.
                        Serilog.Log.Warning("[UI-STALL] The UI thread answered again after about {TotalMs} ms. {Pool} Marks around it: {Trail}",
                            (long)ElapsedMs(postedTick, Volatile.Read(ref lastAnswerTick)), DescribePool(), DescribeTrail(postedTick));
                        reported = false;
                    }

                    var tick = Stopwatch.GetTimestamp();
                    // Written before Post so that a callback which runs at once resets the field
                    // to 0 afterwards, not before.
                    Interlocked.Exchange(ref beatPostedAt, tick);

                    global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        var now = Stopwatch.GetTimestamp();
                        Interlocked.Exchange(ref beatPostedAt, 0);
                        Volatile.Write(ref lastAnswerTick, now);
                    }, global::Avalonia.Threading.DispatcherPriority.Normal);
                    continue;
                }

                var waitedMs = ElapsedMs(posted, Stopwatch.GetTimestamp());
                // One warning per stall. reported stays true until the beat is answered, so a
                // stall of any length logs exactly twice.
                if (waitedMs >= StallThresholdMs && !reported)
                {
                    reported = true;
                    // Kept as the anchor for the recovery message's duration and trail.
                    postedTick = posted;
                    Serilog.Log.Warning("[UI-STALL] The UI thread has not answered for {WaitedMs} ms. {Pool} Recent marks: {Trail}",
                        (long)waitedMs, DescribePool(), DescribeTrail(posted));
                }
            }
            catch (Exception ex)
            {
                // A diagnostic thread must never be the thing that takes the window down
                Serilog.Log.Debug(ex, "[UI-STALL] Watchdog iteration failed.");
            }
        }
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds. For example, 15,000,000 ticks at a frequency of
    /// 10,000,000 gives 1500 ms.
    /// </summary>
    private static double ElapsedMs(long from, long to) => (to - from) * 1000d / Stopwatch.Frequency;

    // The numbers that tell "every pool thread is busy" apart from "the pool slowly grew to a few
    // hundred threads and is starving"
    private static string DescribePool()
    {
        ThreadPool.GetAvailableThreads(out var availableWorker, out var availableIo);
        ThreadPool.GetMaxThreads(out var maxWorker, out var maxIo);
        // busy is max minus available worker threads, so it does not count I/O threads.
        return $"Pool: busy={maxWorker - availableWorker}, threads={ThreadPool.ThreadCount}, queued={ThreadPool.PendingWorkItemCount}.";
    }

    // Marks from TrailWindowMs before the anchor onwards, as offsets from it, oldest first
    private static string DescribeTrail(long anchorTick)
    {
        (long Tick, string Name, int Thread)[] marks;
        int count, next;
        lock (TrailGate)
        {
            // Copies under the lock and formats outside it, so Mark callers on the UI thread are
            // not held up by string building.
            marks = ((long Tick, string Name, int Thread)[])Trail.Clone();
            count = trailCount;
            next = trailNext;
        }

        var lines = new List<string>();
        for (var index = 0; index < count; index++)
        {
            // Index of the oldest retained mark plus the offset. Adding TrailCapacity keeps the
            // modulo non-negative. For example, with next=3 and count=64, the oldest mark is at
            // slot 3.
            var mark = marks[(next - count + index + TrailCapacity) % TrailCapacity];
            var offset = ElapsedMs(anchorTick, mark.Tick);
            // Only marks older than the window are dropped. Later marks are kept, with positive
            // offsets.
            if (offset < -TrailWindowMs)
                continue;
            lines.Add($"{offset:+0;-0}ms {mark.Name}@{mark.Thread}");
        }
        return lines.Count == 0 ? "(none)" : string.Join("; ", lines);
    }
}
