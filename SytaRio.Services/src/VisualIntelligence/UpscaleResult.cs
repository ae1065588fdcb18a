/*
 * Immutable, value-equal record carrying an output path, scale, tile count and execution provider
 * name.
 */
using SytaRio.AI.Abstractions;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SytaRio.Services.VisualIntelligence;

public sealed record UpscaleResult(
    string OutputPath,
    int Scale,
    int TileCount,
    string ExecutionProvider);
