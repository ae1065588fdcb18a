using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// Native, local file-version coverage for one opened library. It snapshots a
/// file exactly the instant before some other component overwrites it; by
/// design it never resolves AI output, does not read or parse metadata, and
/// performs no internet access.
/// </summary>
public interface IFileVersionService
{
    /// <summary>Off until the user turns it on; unreadable data is treated as off.</summary>
    Task<bool> IsVersioningEnabledAsync(string catalogFolderPath, CancellationToken ct = default);

    /// <summary>Records the choice locally. The opt-in baseline is a later step.</summary>
    Task SetVersioningEnabledAsync(string catalogFolderPath, bool enabled, CancellationToken ct = default);

    /// <summary>
    /// Captures the current bytes of the file before it is changed. Returns the
    /// existing record when identical content was already captured for this
    /// file, so one file never retains two versions with the same bytes.
    /// </summary>
    Task<FileVersionRecord> CaptureVersionAsync(FileVersionCaptureRequest request, CancellationToken ct = default);

    /// <summary>
    /// Whether the folder is a resolved full-file version root. A folder
    /// inheriting the unset opt-in therefore reads as not enabled, even when
    /// opted-in ancestor roots govern it at capture time — configure each
    /// workspace on its own root. Corrupt persisted literals behave as unset.
    /// </summary>
    Task<bool> IsFullFileVersioningEnabledAsync(string folderPath, CancellationToken ct = default);

    /// <summary>
    /// The full-file root governing the folder and the folder that decided it.
    /// Incomplete membership data lets a reachable ancestor root govern instead
    /// of creating a false root claim; capture then withholds bytes with a
    /// visible durable-unavailable record.
    /// </summary>
    Task<FullFileVersionsResolution> ResolveFullFileVersioningAsync(string folderPath, CancellationToken ct = default);

    /// <summary>
    /// Turns full-file versioning on or off for a folder in the opened
    /// catalog. Off is a clean, complete decision stored inside that catalog
    /// only. Folder paths are interpreted in the opened catalog's Windows path
    /// grammar — the same grammar the rest of the software uses for indexed
    /// paths, proven by the durability identity.
    /// </summary>
    Task SetFullFileVersioningAsync(string folderPath, bool? enabled, CancellationToken ct = default);

    /// <summary>
    /// The folders whose full-file setting can be shown in the opened catalog,
    /// each with the option that governs it: folders written on disk and
    /// folders with recorded versions.
    /// </summary>
    Task<IReadOnlyList<string>> GetFullFileVersionFoldersAsync(string catalogFolderPath, CancellationToken ct = default);

    /// <summary>
    /// The indexed files in the folder, plus matching retained paths that a
    /// current listing no longer contains, that have at least one version row.
    /// Case matching follows the opened library path grammar.
    /// </summary>
    Task<IReadOnlySet<string>> GetFilesWithVersionsAsync(string folderPath, CancellationToken ct = default);

    /// <summary>
    /// Raised when versioning is opted into — globally or for a folder — so a
    /// safety action that needs the capability can follow the user there.
    /// </summary>
    event System.EventHandler VersioningSettingsChanged;

    /// <summary>
    /// Hands back a storage path for content about to be rendered. A
    /// placeholder is made durable first so a crash between reservation and
    /// recording is recoverable by unreference GC.
    /// </summary>
    Task<string> ReserveFullFileVersionPathAsync(string filePath, CancellationToken ct = default);

    /// <summary>Records a rendered version against an already reserved path.</summary>
    Task<FileVersionRecord> RecordReservedVersionAsync(string filePath, string blobPath, FileVersionCaptureReason reason, CancellationToken ct = default);

    /// <summary>Records that a pre-change version was not available, in time.</summary>
    Task RecordVersionUnavailableAsync(string filePath, FileVersionContent content, string reason, CancellationToken ct = default);

    /// <summary>
    /// Moves retained versions from one indexed path to another so version
    /// history survives a rename tracked by the digest identity.
    /// </summary>
    Task<int> RelocateVersionsAsync(string fromFilePath, string toFilePath, CancellationToken ct = default);

    /// <summary>
    /// Releases and reclaims every retained version of a file outside the
    /// whole-catalog deletion path, for example single-file removal from the
    /// list. Accepted (non-twin) violations are dropped first, each gone or
    /// changed acceptance cancelled before its file's version rows — a cancel
    /// that cannot be recorded stops the release. Returns the bytes released.
    /// </summary>
    Task<long> ReleaseVersionsForFileAsync(string filePath, CancellationToken ct = default);

    /// <summary>Retained catalog-relative paths the caller must inspect before maintenance.</summary>
    Task<IReadOnlyList<string>> GetPathsWithRetainedVersionsAsync(string catalogFolderPath, CancellationToken ct = default);

    /// <summary>Every referenced blob path; unknown output withholds sweeping.</summary>
    Task<IReadOnlySet<string>> GetReferencedBlobPathsAsync(string catalogFolderPath, CancellationToken ct = default);

    /// <summary>
    /// Governed release of a file the user already left on disk: releases the
    /// version blobs dependent on the file without reconciling its other
    /// records (tag state of an absent file stays whatever ingest recorded,
    /// including an explicit denial). The caller decides whether the file row
    /// itself goes.
    /// </summary>
    Task<FileVersionReleaseResult> ReleaseVersionsForMissingFileAsync(string catalogFolderPath, string relativePath, CancellationToken ct = default);

    /// <summary>
    /// Removes release-owned blobs no version row references, across one
    /// domain or the whole folder. Reclamation delivery failure stays disclosed,
    /// tally-not-proof counts only blobs it verifiably removed, and an
    /// unreferenceable blob is never swept.
    /// </summary>
    Task<FileVersionReleaseResult> RemoveStrayVersionBlobsAsync(string catalogFolderPath, IReadOnlySet<string>? alsoReferenced = null, CancellationToken ct = default);

    /// <summary>The captured versions of a file, oldest first.</summary>
    Task<IReadOnlyList<FileVersionRecord>> GetVersionsAsync(string filePath, CancellationToken ct = default);

    /// <summary>The most recent captured version of the given content type, or null.</summary>
    Task<FileVersionRecord?> GetLatestVersionAsync(string filePath, FileVersionContent? content = null, CancellationToken ct = default);

    /// <summary>
    /// Reads the bytes of a captured version, verifying the stored file still
    /// hashes to the recorded value and, when media evidence is recorded,
    /// that its measured dimensions still match. A file that is missing or
    /// changed is reported as unavailable — a version is evidence of the
    /// captured bytes, never of the file as it is on disk later.
    /// </summary>
    Task<byte[]?> ReadVersionContentAsync(FileVersionRecord version, CancellationToken ct = default);

    /// <summary>
    /// Deletes the whole per-catalog version store.
    /// </summary>
    Task<long> DeleteVersionStoreAsync(string catalogFolderPath, CancellationToken ct = default);

    /// <summary>Reports how much disk the local version store is using.</summary>
    Task<FileVersionStoreUsage> GetUsageAsync(string catalogFolderPath, CancellationToken ct = default);
}
