/*
 * Immutable record reporting one discovery step's work, current path, directory count and running
 * state.
 */
namespace SytaRio.Core.Models;

public sealed record DiscoverySliceResult(
    bool DidWork,
    string? CurrentPath,
    int ProcessedDirectories,
    bool IsRunning);
