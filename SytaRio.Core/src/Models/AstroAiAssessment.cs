namespace SytaRio.Core.Models;

/// <summary>
/// One AI assessment of an astro frame: a grid of per-cell features measured on the frame,
/// the model that judged it and a frame-level confidence.
/// </summary>
public sealed class AstroAiAssessment
{
    /// <summary>Grid width (x cells) of <see cref="Cells"/>.</summary>
    public int CellsX { get; init; }

    /// <summary>Grid height (y cells) of <see cref="Cells"/>.</summary>
    public int CellsY { get; init; }

    /// <summary>
    /// Raw per-cell values, CellsX × CellsY of them. Empty when the frame could not be decoded
    /// or is too small to cell.
    /// </summary>
    public IReadOnlyList<float> Cells { get; init; } = [];

    /// <summary>Source width the grid was measured on.</summary>
    public int SourceWidth { get; init; }

    /// <summary>Source height the grid was measured on.</summary>
    public int SourceHeight { get; init; }

    /// <summary>True when a usable cell grid came out of the frame.</summary>
    public bool HasCells => CellsX > 0 && CellsY > 0 && Cells.Count == CellsX * CellsY;

    /// <summary>The model that produced the verdict.</summary>
    public string ModelKey { get; init; } = string.Empty;

    /// <summary>SHA-256 of the model, lowercase hex.</summary>
    public string ModelSha256 { get; init; } = string.Empty;

    /// <summary>Frame-level confidence in [0, 1]; defaults to full confidence.</summary>
    public double FrameConfidence { get; init; } = 1.0;
}
