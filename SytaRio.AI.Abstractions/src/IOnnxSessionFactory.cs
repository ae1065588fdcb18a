using System.Collections.Generic;
using System.Threading;
using Microsoft.ML.OnnxRuntime;

namespace SytaRio.AI.Abstractions;

/// <summary>
/// Abstracts the creation of an <see cref="InferenceSession"/> based on the user's device preferences.
/// </summary>
public interface IOnnxSessionFactory
{
    /// <summary>
    /// Creates an inference session for the given model applying the specified device request.
    /// </summary>
    OnnxSessionCreationResult CreateSession(
        string modelPath,
        OnnxDeviceRequest deviceRequest,
        CancellationToken ct = default);

    /// <summary>
    /// Backward-compatible overload using the default device request.
    /// </summary>
    OnnxSessionCreationResult CreateSession(
        string modelPath,
        CancellationToken ct = default) =>
        CreateSession(modelPath, OnnxDeviceRequest.Default, ct);

    /// <summary>
    /// Finds the native ORT runtime among the candidate roots.
    /// </summary>
    string EnsureNativeRuntime(IEnumerable<string> candidateRoots);
}

/// <summary>
/// Encapsulates the output from <see cref="IOnnxSessionFactory.CreateSession(string, OnnxDeviceRequest, CancellationToken)"/>.
/// </summary>
public sealed record OnnxSessionCreationResult(
    InferenceSession Session,
    string ExecutionProvider,
    bool UsedGpu,
    string? NativeDirectory,
    IReadOnlyList<OnnxProviderAttempt> Attempts);
