using System.ComponentModel;
using System.Diagnostics;

namespace SytaRio.Services.Engine;

/// <summary>
/// Probes processes by id and start time, so a reused process id never passes for the process that
/// owned a session.
/// </summary>
internal sealed class EngineProcessProbe : IEngineProcessProbe
{
    /// <summary>The identity of the calling process.</summary>
    public static EngineProcessIdentity Current()
    {
        using var process = Process.GetCurrentProcess();
        return new EngineProcessIdentity(process.Id, process.StartTime.ToUniversalTime().Ticks);
    }

    /// <summary>
    /// Whether two start times name one process start. Linux reckons a start time from a boot time
    /// that each process works out for itself, so another process reads the same start a fraction of
    /// a millisecond apart; Windows reads it exactly.
    /// </summary>
    internal static bool IsSameStart(long startedAtUtcTicks, long otherStartedAtUtcTicks) =>
        Math.Abs(startedAtUtcTicks - otherStartedAtUtcTicks) < TimeSpan.TicksPerSecond;

    public EngineProcessStatus GetStatus(EngineProcessIdentity process)
    {
        if (process.ProcessId <= 0)
            return EngineProcessStatus.Dead;
        try
        {
            using var running = Process.GetProcessById(process.ProcessId);
            if (running.HasExited)
                return EngineProcessStatus.Dead;
            // Another start time under the same id means the id was reused after the owner exited.
            return IsSameStart(running.StartTime.ToUniversalTime().Ticks, process.StartedAtUtcTicks)
                ? EngineProcessStatus.Alive
                : EngineProcessStatus.Dead;
        }
        catch (ArgumentException)
        {
            // No process with this id is running.
            return EngineProcessStatus.Dead;
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception
            or NotSupportedException or UnauthorizedAccessException)
        {
            return EngineProcessStatus.Unknown;
        }
    }
}
