/*
 * Gathers memory snapshots from many sources into one list and is itself a source. Register gives
 * each distinct source object an id under a lock and keeps only a weak reference to it, so
 * registering does not keep the source alive. GetMemorySnapshots walks those references, drops
 * dead ones, and folds exceptions from individual sources into one error-count entry.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services.Diagnostics;

/// <summary>
///  Collects memory snapshots from registered diagnostic sources, holding them only weakly.
/// </summary>
public sealed class MemoryDiagnosticsRegistry : IMemoryDiagnosticsSource
{
    public T Register<T>(T source) where T : class, IMemoryDiagnosticsSource
    {
        ArgumentNullException.ThrowIfNull(source);
        lock (registrationGate)
        {
            // The weak table, keyed by the source object, makes registering the same object again
            // a no-op without rooting it.
            if (!registrations.TryGetValue(source, out _))
            {
                long id = ++nextId;
                registrations.Add(source, new Registration(id));
                sources[id] = new WeakReference<IMemoryDiagnosticsSource>(source);
            }
        }
        return source;
    }

    public IReadOnlyList<MemoryComponentSnapshot> GetMemorySnapshots()
    {
        var result = new List<MemoryComponentSnapshot>();
        int errors = 0;
        // Removing entries during this loop is allowed for ConcurrentDictionary, and the loop may
        // see concurrent changes.
        foreach (var (id, reference) in sources)
        {
            if (!reference.TryGetTarget(out var source))
            {
                sources.TryRemove(id, out _);
                continue;
            }
            try
            {
                result.AddRange(source.GetMemorySnapshots());
            }
            catch (Exception)
            {
                // A failing source adds nothing, but results already collected from other sources
                // are kept.
                errors++;
            }
        }
        // Reports the failure count in Count, e.g. two throwing sources give a value of 2.
        if (errors > 0)
            result.Add(new MemoryComponentSnapshot(
                "diagnostics.source_errors",
                MemoryMeasurementKind.ApproximateMetadata,
                Bytes: null,
                Count: errors));
        return result;
    }

    private readonly ConcurrentDictionary<long, WeakReference<IMemoryDiagnosticsSource>> sources = new();
    private readonly ConditionalWeakTable<IMemoryDiagnosticsSource, Registration> registrations = new();
    private readonly object registrationGate = new();
    private long nextId;

    private sealed record Registration(long Id);
}
