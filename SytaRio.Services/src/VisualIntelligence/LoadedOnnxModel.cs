/*
 * Bundles an ONNX Runtime inference session with its model key, path, execution provider, GPU flag
 * and recorded provider attempts.
 */
using System.Collections.Generic;
using System.Numerics;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using OpenCvSharp.Dnn;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;
using SytaRio.AI.Abstractions;
using Serilog.Context;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Record equality includes Session and Attempts, compared through their own Equals methods.
/// </summary>
public sealed record LoadedOnnxModel(
    string ModelKey,
    string ModelPath,
    string ExecutionProvider,
    bool UsedGpu,
    InferenceSession Session,
    IReadOnlyList<OnnxProviderAttempt> Attempts);
