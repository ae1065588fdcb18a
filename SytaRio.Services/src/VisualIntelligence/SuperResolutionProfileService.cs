/*
 * Two immutable data records: the outcome of an upscale acceleration test and an upscale
 * replacement decision.
 */
using System.Net.Http;
using SytaRio.AI.Abstractions;
using SytaRio.Data;
using Microsoft.Data.Sqlite;
using Microsoft.ML.OnnxRuntime;
using OpenCvSharp;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Positional record, so each parameter becomes an init-only property set by the constructor.
/// </summary>
public sealed record UpscaleAccelerationTestResult(
    bool Success,
    string ExecutionProvider,
    bool UsedGpu,
    IReadOnlyList<OnnxProviderAttempt> Attempts,
    double ElapsedMs,
    string ErrorMessage);

/// <summary>
/// Internal, so it is visible only within this assembly.
/// </summary>
internal sealed record UpscaleReplacementDecision(long Size, string Sha256);
