namespace SytaRio.Astro.Fits;

/// <summary>
/// Ceilings the header reader enforces before it trusts a number the file provides.
/// </summary>
/// <remarks>
/// The data unit is never read, but the header still carries the sizes of one, and those sizes
/// are the only thing that decides how much a reader later allocates. Every number in a FITS
/// header is attacker-controlled, so each one is checked against a ceiling before it is multiplied
/// together or handed to an allocator, and nothing a header claims is trusted unchecked.
/// </remarks>
public sealed record FitsReadLimits
{
    /// <summary>
    /// The shipped ceilings. Far above any real camera output, far below an allocation that takes
    /// a machine down.
    /// </summary>
    public static FitsReadLimits Default { get; } = new();

    /// <summary>
    /// Ceiling on the header blocks read for one HDU before an <c>END</c> card is demanded.
    /// Bounds the scan of a file whose header never ends.
    /// </summary>
    public int MaxHeaderBlocks { get; init; } = 256;

    /// <summary>
    /// Ceiling on HDUs per file. Bounds the scan of a file stuffed with extensions.
    /// </summary>
    public int MaxHduCount { get; init; } = 64;

    /// <summary>
    /// Ceiling on <c>NAXIS</c>. The standard itself caps this at 999.
    /// </summary>
    public int MaxAxisCount { get; init; } = 999;

    /// <summary>
    /// Ceiling on one <c>NAXISn</c>.
    /// </summary>
    public long MaxAxisLength { get; init; } = 1 << 20;

    /// <summary>
    /// Ceiling on the declared data unit: 64 GiB.
    /// </summary>
    public long MaxDataLength { get; init; } = 1L << 36;
}
