using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>The conflicts found beside one master file and what was done about each.</summary>
public sealed record SidecarReconciliation
{
    public IReadOnlyList<SidecarConflict> Conflicts { get; init; } = Array.Empty<SidecarConflict>();
    public IReadOnlyList<string> Actions { get; init; } = Array.Empty<string>();
    public bool EditsWereDiscarded { get; init; }
}
