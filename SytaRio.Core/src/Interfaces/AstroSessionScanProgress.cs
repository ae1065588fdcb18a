using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>Progress for the background session file scan.</summary>
public sealed record AstroSessionScanProgress
{
    /// <summary>Files examined so far.</summary>
    public int Examined { get; init; }
    /// <summary>Total FITS-family candidates.</summary>
    public int Total { get; init; }
    /// <summary>File currently being inspected.</summary>
    public string? CurrentFileName { get; init; }
}
