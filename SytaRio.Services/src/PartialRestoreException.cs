using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Carries a per-block restore result for a partial restore, a distinct
/// success state that the caller must see.
/// </summary>
internal sealed class PartialRestoreException : Exception
{
    public PartialRestoreException(MetadataBlockRestoreResult result, Exception innerException)
        : base(result.Message, innerException)
    {
        Result = result;
    }

    /// <summary>
    /// Per-block outcome of the restore, carried by this exception to the caller.
    /// </summary>
    public MetadataBlockRestoreResult Result { get; }
}
