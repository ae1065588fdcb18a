using System;
using System.Collections.Generic;
using System.Linq;

namespace SytaRio.Core.Models;

/// <summary>Built-in watermark preset reference.</summary>
public sealed record WatermarkPreset(string Name, WatermarkSettings Settings);

/// <summary>Batch output options; empty folder means the source folder.</summary>
public sealed record WatermarkOutputOptions
{
    public const string DefaultSuffix = "_wm";
    private const string InvalidSuffixChars = "\"<>:/\\|?*";
    public string? DestinationFolder { get; init; }
    public string Suffix { get; init; } = DefaultSuffix;
    public WatermarkOutputOptions Normalized()
    {
        // A whitespace-only folder becomes null, which means writing next to the source file.
        var folder = string.IsNullOrWhiteSpace(DestinationFolder) ? null : DestinationFolder.Trim();
        // A null suffix counts as empty. Trimming, reserved path characters and control characters
        // are removed, so " _w:m " becomes "_wm".
        var cleaned = new string((Suffix ?? string.Empty)
            .Trim()
            .Where(c => InvalidSuffixChars.IndexOf(c) < 0 && !char.IsControl(c))
            .ToArray());
        // With no destination folder and an empty suffix, the output name would equal the source
        // path, so the default suffix is restored.
        if (folder is null && cleaned.Length == 0)
            cleaned = DefaultSuffix;
        // Returns a copy and leaves this instance unchanged.
        return this with { DestinationFolder = folder, Suffix = cleaned };
    }
}

/// <summary>Progress payload for a batch run.</summary>
public sealed record WatermarkProgress(WatermarkPhase Phase, int Completed, int Total, string? CurrentFile);

/// <summary>Whole-batch failure (vs. per-file skips which return null output paths).</summary>
public sealed class WatermarkException : Exception
{
    /// <summary>
    /// The arguments are kept as given. With none passed, params supplies an empty array.
    /// </summary>
    public WatermarkException(WatermarkFailureKind kind, string message, params string[] arguments) : base(message)
    {
        Kind = kind;
        Arguments = arguments;
    }
    public WatermarkFailureKind Kind { get; }
    public IReadOnlyList<string> Arguments { get; }
}

/// <summary>One file's outcome in a batch; OutputPath null means skipped.</summary>
public sealed record WatermarkFileResult(
    string SourcePath, string? OutputPath, string? Error,
    WatermarkFailureKind Failure = WatermarkFailureKind.None,
    IReadOnlyList<string>? FailureArguments = null)
{
    /// <summary>True when a watermarked file was written without error.</summary>
    public bool Succeeded => OutputPath is not null && Error is null && Failure == WatermarkFailureKind.None;
}

/// <summary>Per-file outcomes for a completed batch run.</summary>
public sealed record WatermarkBatchResult(IReadOnlyList<WatermarkFileResult> Files)
{
    /// <summary>Files successfully written.</summary>
    public int Written => Files.Count(f => f.Succeeded);
    /// <summary>Files that failed or were skipped.</summary>
    public int Failed => Files.Count - Written;
}

/// <summary>Rendered preview of unsaved watermark settings.</summary>
public sealed record WatermarkPreview(byte[] Png, int Width, int Height, double Scale);
