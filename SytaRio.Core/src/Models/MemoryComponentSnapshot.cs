/*
 * Immutable measurement of one named component; bytes, count and counters are optional.
 */
namespace SytaRio.Core.Models;

public sealed record MemoryComponentSnapshot(
    string Name,
    MemoryMeasurementKind Kind,
    long? Bytes = null,
    long? Count = null,
    IReadOnlyDictionary<string, long>? Counters = null);
