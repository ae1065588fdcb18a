using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Pure-function validator for an in-memory attribution.
/// Validation is a read operation: nothing is written to disk, and the
/// editor's own Save button still gates persistence.
/// </summary>
public interface IMetadataValidationService
{
    /// <summary>
    /// Read-only validation; nothing is written to disk, and saving remains gated by the editor.
    /// </summary>
    Task<ValidationResult> ValidateAsync(MetadataValidationRequest request, CancellationToken ct = default);
}
