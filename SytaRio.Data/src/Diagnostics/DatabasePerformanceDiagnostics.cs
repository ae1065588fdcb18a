using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SytaRio.Data.Diagnostics;

/// <summary>Times database steps and logs the slow ones (with the operation, step and a detail text).</summary>
public sealed class DatabasePerformanceDiagnostics
{
    private static readonly TimeSpan SlowThreshold = TimeSpan.FromMilliseconds(250);

    public static DatabasePerformanceDiagnostics Shared { get; } = new();

    /// <summary>Where slow steps are reported; nothing is logged until a logger is set.</summary>
    public ILogger Logger { get; set; } = NullLogger.Instance;

    public Stopwatch StartWatch() => Stopwatch.StartNew();

    public void Complete(string operation, string step, Stopwatch watch, string? path, string? detail = null)
    {
        watch.Stop();
        if (watch.Elapsed < SlowThreshold) return;
        Logger.LogInformation("[DB PERF] {Operation}.{Step} took {ElapsedMs} ms; path={Path}; {Detail}",
            operation, step, watch.Elapsed.TotalMilliseconds, path, detail);
    }
}
