using SytaRio.Core.Models;

namespace SytaRio.Services.Astro;

public sealed record AstroTrainingExportOptions
{
    public static AstroTrainingExportOptions Default { get; } = new();

    public int LongSide { get; init; } = 1024;
    public bool WritePlanes { get; init; } = true;

    /// <summary>
    /// When true (a second export exits 0 without touching any existing file), a
    /// re-export with no new labels is a no-op: nothing is encoded, and the store's dataset
    /// version - and therefore any downstream training artifact tied to it - is left unchanged.
    /// </summary>
    public bool Resume { get; init; } = true;

    /// <summary>
    /// Default covers only Light and Flat frames. Record equality compares this list by reference,
    /// so identical contents in separate lists do not make two options equal.
    /// </summary>
    public IReadOnlyList<AstroFrameType> FrameTypes { get; init; } =
        [AstroFrameType.Light, AstroFrameType.Flat];
}

public sealed record AstroTrainingExportResult(
    string OutputDirectory,
    int FramesWritten,
    int FramesSkipped,
    int FramesUnreadable,
    int SessionCount,
    int UserLabelCount,
    int DisagreementCount);
