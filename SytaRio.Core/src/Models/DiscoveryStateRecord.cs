/*
 * Holds the mutable state of a discovery run: the last run time, the current path, a running flag
 * and the roots still pending.
 */
namespace SytaRio.Core.Models;

public sealed class DiscoveryStateRecord
{
    public DateTime? LastRunUtc { get; set; }

    public string? CurrentPath { get; set; }

    public bool IsRunning { get; set; }

    public IReadOnlyList<string> PendingRoots { get; set; } = Array.Empty<string>();
}
