/*
 * IsSupportedSource and DescribeUnsupportedSource test and describe one path; ApplyAsync runs one
 * WatermarkSettings and WatermarkOutputOptions over many sources, while RenderPreviewAsync renders
 * one source given a maxEdge.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>Stamps a text or logo watermark onto copies of images.</summary>
public interface IWatermarkService
{
    bool IsSupportedSource(string filePath);

    string DescribeUnsupportedSource(string filePath);

    Task<WatermarkBatchResult> ApplyAsync(IReadOnlyList<string> sourcePaths, WatermarkSettings settings, WatermarkOutputOptions output, IProgress<WatermarkProgress>? progress = null, CancellationToken ct = default);

    Task<WatermarkPreview> RenderPreviewAsync(string sourcePath, WatermarkSettings settings, int maxEdge, CancellationToken ct = default);
}
