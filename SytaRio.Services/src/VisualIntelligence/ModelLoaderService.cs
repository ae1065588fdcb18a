/*
 * Caches ONNX sessions by lower-cased model key and device request. Each entry is a Lazy wrapping
 * a Task, so concurrent first callers await one load started on the thread pool. A failed load is
 * removed so a later call retries; a cancelled caller only stops waiting. Memory snapshots and
 * Dispose walk only entries whose load completed successfully.
 */
using System.Collections.Concurrent;
using SytaRio.AI.Abstractions;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Loads each registered ONNX model once per device request and keeps the session for later
/// callers; concurrent first requests share one load. Disposing releases every session.
/// </summary>
public sealed class ModelLoaderService : IModelLoaderService, IMemoryDiagnosticsSource
{
    private readonly IModelRegistry _modelRegistry;
    private readonly IOnnxSessionFactory _sessionFactory;
    private readonly ILogger<ModelLoaderService> _logger;
    /// <summary>
    /// The Lazy makes the load run once per key even if GetOrAdd builds more than one wrapper for
    /// the same key.
    /// </summary>
    private readonly ConcurrentDictionary<(string Key, OnnxDeviceRequest Device), Lazy<Task<LoadedOnnxModel>>> _sessions = new();
    private volatile bool _disposed;

    public ModelLoaderService(
        IModelRegistry modelRegistry,
        IOnnxSessionFactory sessionFactory,
        ILogger<ModelLoaderService> logger)
    {
        _modelRegistry = modelRegistry;
        _sessionFactory = sessionFactory;
        _logger = logger;
    }

    /// <summary>
    /// Any device for the name counts, case-insensitively. Only a completed, successful load
    /// reports true, and the check never starts a load.
    /// </summary>
    public bool IsLoaded(string modelKey)
        => _sessions.Any(pair => string.Equals(pair.Key.Key, modelKey, StringComparison.OrdinalIgnoreCase)
            && pair.Value.IsValueCreated
            && pair.Value.Value.IsCompletedSuccessfully);

    public bool ModelExists(string modelKey) => _modelRegistry.ModelExists(modelKey);

    public async Task<LoadedOnnxModel> GetOrLoadAsync(string modelKey, CancellationToken ct = default,
        OnnxDeviceRequest? deviceRequest = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelKey);
        OnnxDeviceRequest device = deviceRequest ?? OnnxDeviceRequest.Default;
        // The key is lower-cased while Load receives the caller's spelling, so "Yolo" and "yolo"
        // share one session.
        var key = (modelKey.ToLowerInvariant(), device);

        Lazy<Task<LoadedOnnxModel>> entry = _sessions.GetOrAdd(
            key,
            _ => new Lazy<Task<LoadedOnnxModel>>(() => Task.Run(() => Load(modelKey, device), CancellationToken.None)));
        try
        {
            // WaitAsync(ct) only stops this caller from waiting; the load keeps running and stays
            // cached.
            return await entry.Value.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception) when (entry.Value.IsFaulted)
        {
            // A failed load is not cached, so the next request tries again.
            _sessions.TryRemove(new KeyValuePair<(string, OnnxDeviceRequest), Lazy<Task<LoadedOnnxModel>>>(key, entry));
            // The filter is false for a caller cancelled while the load still runs, so nothing is
            // removed then. The pair form of TryRemove drops the key only while it still maps to
            // this same entry, so a newer retry's entry survives.
            throw;
        }
    }

    private LoadedOnnxModel Load(string modelKey, OnnxDeviceRequest device)
    {
        string modelPath = _modelRegistry.GetModelPath(modelKey);
        if (!File.Exists(modelPath))
        {
            // Throwing inside the task faults it, so the catch in GetOrLoadAsync evicts it.
            throw new FileNotFoundException($"Model '{modelKey}' is not installed.", modelPath);
        }

        OnnxSessionCreationResult created = _sessionFactory.CreateSession(modelPath, device);
        _logger.LogInformation(
            "Loaded ONNX model. ModelKey={ModelKey} Provider={Provider} UsedGpu={UsedGpu}",
            modelKey,
            created.ExecutionProvider,
            created.UsedGpu);
        return new LoadedOnnxModel(modelKey, modelPath, created.ExecutionProvider, created.UsedGpu, created.Session, created.Attempts);
    }

    public IReadOnlyList<MemoryComponentSnapshot> GetMemorySnapshots()
    {
        // The weights' file size stands in for the session's native footprint.
        long bytes = 0;
        int count = 0;
        foreach (var entry in _sessions.Values)
        {
            if (entry.IsValueCreated && entry.Value.IsCompletedSuccessfully)
            {
                count++;
                try { bytes += new FileInfo(entry.Value.Result.ModelPath).Length; }
                catch (IOException) { }
            }
        }

        // One snapshot sums every ready session; count is the number of such sessions.
        return [new MemoryComponentSnapshot("onnx.sessions", MemoryMeasurementKind.Estimated, bytes, count)];
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Sessions of entries whose load completed successfully are disposed before the cache is
        // emptied.
        foreach (var entry in _sessions.Values)
        {
            if (entry.IsValueCreated && entry.Value.IsCompletedSuccessfully)
            {
                entry.Value.Result.Session.Dispose();
            }
        }

        _sessions.Clear();
    }
}
