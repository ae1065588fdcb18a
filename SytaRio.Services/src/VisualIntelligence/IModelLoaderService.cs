/*
 * Loads ONNX models by key, optionally for a requested device, and reports load and existence
 * state; the service is disposable.
 */
using SytaRio.AI.Abstractions;
using Microsoft.ML.OnnxRuntime;

namespace SytaRio.Services.VisualIntelligence;

public interface IModelLoaderService : IDisposable
{
    bool IsLoaded(string modelKey);
    bool ModelExists(string modelKey);
    Task<LoadedOnnxModel> GetOrLoadAsync(string modelKey, CancellationToken ct = default,
        OnnxDeviceRequest? deviceRequest = null);
}
