using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Implements image-release truth: panel state, submission summary,
/// validation vector, typed release bindings, and explicit per-field overrides.
/// Never deletes libraries or mutates original media; cleanup-safe override
/// bytes live under the app-owned version-store tree the same way application
/// statistics documents do.
/// </summary>
public interface IImageReleaseService
{
    /// <summary>
    /// Null when no release state exists for the path.
    /// </summary>
    Task<ImageReleasePanelState?> GetImageReleaseStateAsync(
        string filePath,
        CancellationToken ct = default);

    /// <summary>
    /// Batch lookup keyed by file path; a path with no state may have no entry.
    /// </summary>
    Task<IReadOnlyDictionary<string, ImageReleaseStatusSnapshot>> GetImageReleaseStatusesAsync(
        IReadOnlyList<string> filePaths,
        CancellationToken ct = default);

    /// <summary>
    /// Person and property-subject links are keyed by Guid; detaching reverses the matching attach.
    /// </summary>
    Task AttachPersonAsync(
        string filePath,
        Guid personId,
        CancellationToken ct = default);

    Task DetachPersonAsync(
        string filePath,
        Guid personId,
        CancellationToken ct = default);

    Task AttachPropertySubjectAsync(
        string filePath,
        Guid propertySubjectId,
        CancellationToken ct = default);

    Task DetachPropertySubjectAsync(
        string filePath,
        Guid propertySubjectId,
        CancellationToken ct = default);

    /// <summary>
    /// Attaches one release document to a single file without any coverage scope.
    /// </summary>
    Task AttachReleaseToImageAsync(
        string filePath,
        Guid releaseDocumentId,
        CancellationToken ct = default);

    /// <summary>
    /// Attaches the document to each path in the same request and marks every
    /// path covered for <paramref name="coverageScopeType"/> (for example
    /// WHOLE_COLLECTION, FULL_EVENT, DATE_RANGE, or SAME_LOCATION).
    /// </summary>
    Task AttachReleaseToPathsAsync(
        IReadOnlyList<string> filePaths,
        Guid releaseDocumentId,
        string coverageScopeType,
        string? scopeNotes = null,
        string? scopeKey = null,
        string? scopeJson = null,
        CancellationToken ct = default);

    /// <summary>
    /// Attaches to a user selection without marking a coverage scope, unlike
    /// AttachReleaseToPathsAsync.
    /// </summary>
    Task AttachReleaseToSelectionAsync(
        IReadOnlyList<string> filePaths,
        Guid releaseDocumentId,
        CancellationToken ct = default);

    Task DetachReleaseFromImageAsync(
        string filePath,
        Guid releaseDocumentId,
        CancellationToken ct = default);

    /// <summary>
    /// The override mode is a string code; notes are optional. ClearOverrideAsync removes it for
    /// the file.
    /// </summary>
    Task SetOverrideAsync(
        string filePath,
        string overrideMode,
        string? notes = null,
        CancellationToken ct = default);

    Task ClearOverrideAsync(
        string filePath,
        CancellationToken ct = default);

    /// <summary>
    /// Null when no summary can be built for the given paths.
    /// </summary>
    Task<ReleaseSubmissionSummary?> GetReleaseSubmissionSummaryAsync(
        IReadOnlyList<string> filePaths,
        CancellationToken ct = default);

    /// <summary>
    /// Recomputes stored validation vectors for an already-registered
    /// catalog without running the file scanner or overwriting user-entered
    /// trio fields.
    /// </summary>
    Task<int> RecomputeValidationForCatalogAsync(
        string folderPath,
        string databasePath,
        CancellationToken ct = default);
}
