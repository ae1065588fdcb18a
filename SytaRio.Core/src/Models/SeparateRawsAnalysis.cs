/*
 * Counts raw, XMP and other files.
 */
namespace SytaRio.Core.Models;

public sealed record SeparateRawsAnalysis(
    int RawFileCount,
    int XmpFileCount,
    int OtherFileCount)
{
    /// <summary>
    /// True only with at least one raw and no other files; the XMP count is ignored.
    /// </summary>
    public bool ContainsOnlyRawsAndXmps => RawFileCount > 0 && OtherFileCount == 0;
}
