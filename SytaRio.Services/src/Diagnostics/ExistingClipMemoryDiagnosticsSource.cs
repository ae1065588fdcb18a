using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services.Diagnostics;

/// <summary>
/// Conservative bridge for already-merged Clip memory accounting.
/// </summary>
public sealed class ExistingClipMemoryDiagnosticsSource : IMemoryDiagnosticsSource
{
    /// <summary>
    /// Delegates to ClipService's static accounting rather than measuring anything itself.
    /// </summary>
    public IReadOnlyList<MemoryComponentSnapshot> GetMemorySnapshots() =>
        ClipService.GetExistingMemorySnapshots();
}
