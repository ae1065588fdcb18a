using System.Collections.Generic;
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Pure Core contract satisfied by Infrastructure's
/// <c>MemoryGovernor.GetMemorySnapshots</c> (which returns
/// <c>IReadOnlyList&lt;MemoryComponentSnapshot&gt;</c>, a type in this
/// project) without Core peeking at any Infrastructure type. The first probe,
/// revert, and verification dialog input is a non-null diagnostics object,
/// including empty snapshots after source failure.
/// </summary>
public interface IMemoryDiagnosticsSource
{
    /// <summary>
    /// Never null; returns an empty list after a source failure, so dialogs always receive a
    /// diagnostics object.
    /// </summary>
    IReadOnlyList<MemoryComponentSnapshot> GetMemorySnapshots();
}
