/*
 * Finds duplicate images among catalog rows: it reads the catalogs, keeps unique previewable
 * non-video image paths, records each file's size and times from disk, and can optionally narrow
 * the search to one reference file. Exact duplicates are grouped by size and then by SHA-256. In
 * Similar mode, close matches are found through a pHash Hamming index, dHash and aspect filters,
 * and then a normalized pixel comparison. Hashes and fingerprints are written back through the
 * catalog reader, and the thumbnail is refreshed when a file's revision, content or fingerprint
 * differs from its baseline. Files are rechecked against disk before and after each slow step, and
 * changed files are dropped. FinishAsync re-validates the groups, enriches them with catalog
 * details and saves a report.
 */
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using System.Collections.Concurrent;
using System.Numerics;

namespace SytaRio.Services;

/// <summary>
/// Also acts as a memory diagnostics source; that side only reads the per-run stage map and the
/// preview counter, which searches and previews update from other threads.
/// </summary>
public sealed class DuplicateImageSearchService : IDuplicateImageService,
    IMemoryDiagnosticsSource
{
    /// <summary>
    /// Every path set and dictionary in the search uses this comparer, so path deduplication, issue
    /// keys and reference lookup all agree; on Windows, paths that differ only in case count as one
    /// file.
    /// </summary>
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

    private readonly IDuplicateImageCatalogReader _reader;
    private readonly IFileHashService _hashes;
    private readonly IVisualFingerprintService _fingerprints;
    private readonly IDuplicateImageReportStore? _reports;
    private readonly IThumbnailService? _thumbnails;
    /// <summary>
    /// A single normalizer instance serves both preview creation and the visual comparisons of
    /// every search.
    /// </summary>
    private readonly DuplicateImageNormalizer _normalizer = new();
    /// <summary>
    /// Incremented with Interlocked so each search gets its own key in _memoryStages;
    /// _activePreviews is changed with Interlocked and read with Volatile in GetMemorySnapshots.
    /// </summary>
    private long _nextMemoryRun;
    private int _activePreviews;
    /// <summary>
    /// Maps a run id to the last stage that run reported; the entry is added when the run starts,
    /// overwritten by MemoryProgress and removed in the run's finally block.
    /// </summary>
    private readonly ConcurrentDictionary<long, DuplicateImageSearchStage>
        _memoryStages = new();

    /// <summary>
    /// The report store and the thumbnail service are optional: when either is null, report saving
    /// or thumbnail refresh is skipped.
    /// </summary>
    public DuplicateImageSearchService(
        IDuplicateImageCatalogReader reader,
        IFileHashService hashes,
        IVisualFingerprintService fingerprints,
        IDuplicateImageReportStore? reportStore = null,
        IThumbnailService? thumbnails = null)
    {
        _reader = reader; _hashes = hashes; _fingerprints = fingerprints;
        _reports = reportStore; _thumbnails = thumbnails;
    }

    public Task<DuplicateImageSearchResult> SearchAsync(
        DuplicateImageSearchRequest request,
        IProgress<DuplicateImageSearchProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The request is validated before Task.Run, so a bad request throws from this call itself
        // and not from the returned task.
        ArgumentNullException.ThrowIfNull(request);
        // The pHash radius must be in the range 0 to 6, so 7 throws; the comparison budget must be
        // at least 1.
        if (request.MaxPHashDistance is < 0 or > 6)
            throw new ArgumentOutOfRangeException(nameof(request),
                "The pHash radius must be between 0 and 6.");
        if (request.MaxVisualComparisons < 1)
            throw new ArgumentOutOfRangeException(nameof(request),
                "The visual comparison budget must be positive.");
        // The token is not passed to Task.Run; SearchCoreAsync turns a cancellation caused by ct
        // into a result with WasCancelled set, and does not fault the task.
        return Task.Run(async () =>
        {
            var id = Interlocked.Increment(ref _nextMemoryRun);
            // Recording the stage before the search starts lets a snapshot count this run at once.
            _memoryStages[id] = DuplicateImageSearchStage.Reading;
            try
            {
                // MemoryProgress records each stage under this run's id and then forwards it to
                // the caller's progress, if one was given.
                return await SearchCoreAsync(
                        request, new MemoryProgress(this, id, progress), ct)
                    .ConfigureAwait(false);
            }
            finally { _memoryStages.TryRemove(id, out _); }
        });
    }

    /// <summary>
    /// Builds one snapshot from a copy of the current stage values. For example, two runs in
    /// Reading and one in ExactDuplicates give Count 3, stage_Reading 2, stage_ExactDuplicates 1,
    /// and 0 for every other stage.
    /// </summary>
    public IReadOnlyList<MemoryComponentSnapshot> GetMemorySnapshots()
    {
        var stages = _memoryStages.Values.ToArray();
        var metadata = new Dictionary<string, long>
        {
            ["active_previews"] =
                Volatile.Read(in _activePreviews),
        };
        // Each enum value gets a key, even when its count is zero, so the set of counter names
        // stays the same from one call to the next.
        foreach (var stage in Enum.GetValues<DuplicateImageSearchStage>())
            metadata["stage_" + stage]
                = stages.LongCount(value => value == stage);
        return [new(
            "work.imageDuplicates",
            MemoryMeasurementKind.BoundedEstimate,
            Count: stages.Length,
            Counters: metadata)];
    }

    /// <summary>
    /// Returns the encoded preview, or null when the file on disk no longer matches the given
    /// record or loading fails. Cancellation is rethrown and OutOfMemoryException propagates.
    /// </summary>
    public Task<byte[]?> CreatePreviewAsync(
        DuplicateImageFile file,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(file);
        return Task.Run(() =>
        {
            // Checking for cancellation before the increment means a cancelled call never changes
            // the counter.
            ct.ThrowIfCancellationRequested();
            Interlocked.Increment(ref _activePreviews);
            try
            {
                var state = new FileState(file);
                // IsUnchanged compares disk with the record's Size, ModifiedUtc and CreatedUtc, so
                // a record with no CreatedUtc always yields null here.
                if (!IsUnchanged(state)) return null;
                var image = _normalizer.Load(file.FullPath, 440, ct).Encoded;
                ct.ThrowIfCancellationRequested();
                // The second check stops the method from returning bytes read while the file was
                // being rewritten.
                return IsUnchanged(state) ? image : null;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
            finally { Interlocked.Decrement(ref _activePreviews); }
        }, ct);
    }

    /// <summary>
    /// A progress adapter that keeps the owner's stage map current for one run id before passing
    /// each report on.
    /// </summary>
    private sealed class MemoryProgress(
        DuplicateImageSearchService owner,
        long id,
        IProgress<DuplicateImageSearchProgress>? downstream)
        : IProgress<DuplicateImageSearchProgress>
    {
        public void Report(DuplicateImageSearchProgress value)
        {
            // The map is updated even when there is no downstream receiver, so diagnostics follow
            // the stages of every run.
            owner._memoryStages[id] = value.Stage;
            downstream?.Report(value);
        }
    }

    /// <summary>
    /// Mutable per-file state for one run. File is replaced through with-expressions as the hash,
    /// dimensions, thumbnail path and signatures are filled in.
    /// </summary>
    private sealed class FileState
    {
        internal DuplicateImageFile File;
        /// <summary>
        /// The baseline for change detection in RefreshThumbnailIfChangedAsync and the fallback
        /// hash in EnsureHashAsync; it prefers PreviousSignatures and falls back to the cached
        /// ones.
        /// </summary>
        internal readonly DuplicateImageSignatures? OriginalSignatures;
        /// <summary>
        /// Holds the cached signatures only when SameRevision says they describe the file's current
        /// size and times; otherwise it starts null, so stale cache values are not reused.
        /// </summary>
        internal DuplicateImageSignatures? Signatures;
        /// <summary>
        /// Once set, IsUnchanged and EnsureHashAsync return false for this file for the rest of the
        /// run.
        /// </summary>
        internal bool Invalid;
        /// <summary>
        /// Limits thumbnail refresh to one attempt per file per run; ThumbnailRefreshFailed then
        /// blocks the catalog signature save.
        /// </summary>
        internal bool ThumbnailRefreshAttempted;
        internal bool ThumbnailRefreshFailed;
        internal bool RawPreviewForgotten;
        /// <summary>
        /// Set once fingerprints have been computed in this run, so a later EnsureHashAsync does
        /// not clear them from the signatures it saves.
        /// </summary>
        internal bool VisualComputedThisRun;
        public FileState(DuplicateImageFile file)
        {
            File = file;
            OriginalSignatures = file.PreviousSignatures ?? file.CachedSignatures;
            Signatures = SameRevision(file.CachedSignatures, file)
                ? file.CachedSignatures : null;
        }
    }

    /// <summary>
    /// A snapshot of one file's fingerprint; Aspect is width divided by height, so 6000 by 4000
    /// gives 1.5.
    /// </summary>
    private sealed record VisualState(
        FileState State,
        string Profile,
        double Aspect,
        ulong DHash,
        ulong PHash);

    /// <summary>
    /// Requires exactly 64 hex characters in either case; used to vet a cached preview hash before
    /// trusting it.
    /// </summary>
    private static bool IsSha256(string value) =>
        value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Signatures belong to the file's current revision when size and modified time match; the
    /// creation time is compared only if the signatures recorded one, so signatures with no
    /// SourceCreatedUtc match any creation time.
    /// </summary>
    private static bool SameRevision(DuplicateImageSignatures? signatures,
        DuplicateImageFile file) =>
        signatures is not null
        && signatures.SourceSize == file.Size
        && signatures.SourceModifiedUtc == file.ModifiedUtc
        && (!signatures.SourceCreatedUtc.HasValue
            || signatures.SourceCreatedUtc == file.CreatedUtc);

    /// <summary>
    /// Returns the valid cached signatures, or else a new empty set stamped with the file's current
    /// size and times, so anything saved describes the revision observed in this run.
    /// </summary>
    private static DuplicateImageSignatures CurrentSignatures(
        FileState state) => state.Signatures ?? new DuplicateImageSignatures
        {
            SourceSize = state.File.Size,
            SourceModifiedUtc = state.File.ModifiedUtc,
            SourceCreatedUtc = state.File.CreatedUtc,
        };

    /// <summary>
    /// Runs the thumbnail refresh first, because it may mark the file as changed, and then nothing
    /// is stored. In-memory signatures are updated even when the catalog save is skipped. The save
    /// needs a file id, a database path, a revision and no failed refresh. A save failure becomes
    /// an issue and not an exception.
    /// </summary>
    private async Task SaveSignaturesAsync(
        FileState state,
        DuplicateImageSignatures signatures,
        SearchRun run,
        CancellationToken ct)
    {
        await RefreshThumbnailIfChangedAsync(state, signatures, run, ct)
            .ConfigureAwait(false);
        if (state.Invalid) return;
        state.Signatures = signatures;
        // Copying the signatures into File keeps them on the record that FinishAsync later
        // enriches and returns.
        state.File = state.File with { CachedSignatures = signatures };
        if (state.ThumbnailRefreshFailed || state.File.FileId == Guid.Empty
            || string.IsNullOrWhiteSpace(state.File.CatalogDatabasePath)
            || string.IsNullOrWhiteSpace(state.File.CatalogRevision)) return;
        try
        {
            if (!await _reader.SaveSignaturesAsync(
                    state.File, signatures, ct).ConfigureAwait(false))
                run.Issue(state.File.FullPath, "signature-cache-save-failed");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        { throw; }
        catch (Exception)
        { run.Issue(state.File.FullPath, "signature-cache-save-failed"); }
    }

    /// <summary>
    /// Refreshes the catalog thumbnail at most once per run, and only when the file's revision,
    /// content hash or same-profile fingerprint differs from OriginalSignatures.
    /// </summary>
    private async Task RefreshThumbnailIfChangedAsync(
        FileState state,
        DuplicateImageSignatures signatures,
        SearchRun run,
        CancellationToken ct)
    {
        if (state.ThumbnailRefreshAttempted || _thumbnails is null
            || state.File.FileId == Guid.Empty
            || string.IsNullOrWhiteSpace(state.File.CatalogDatabasePath))
            return;
        var previous = state.OriginalSignatures;
        // A null baseline counts as no revision change here; only the catalog's stale flag or a
        // baseline for a different size or time triggers this.
        var revisionChanged = state.File.MetadataMayBeStale
            || (previous is not null && !SameRevision(previous, state.File));
        // Content counts as changed only when both hashes exist and differ, ignoring case; a
        // missing hash on either side gives no evidence.
        var contentChanged = previous?.ContentSha256 is { } beforeContent
            && signatures.ContentSha256 is { } afterContent
            && !string.Equals(
                beforeContent, afterContent, StringComparison.OrdinalIgnoreCase);
        // Fingerprints count as changed only under the same profile and with all four hash values
        // present, because hashes from different profiles are not compared.
        var visualChanged = previous?.VisualFingerprintProfile is { } beforeProfile
            && beforeProfile == signatures.VisualFingerprintProfile
            && previous.DHash64 is not null && previous.PHash64 is not null
            && signatures.DHash64 is not null && signatures.PHash64 is not null
            && (previous.DHash64 != signatures.DHash64
                || previous.PHash64 != signatures.PHash64);
        if (!revisionChanged && !contentChanged && !visualChanged) return;
        // The attempt is marked before the disk check, so a file found changed is not retried
        // later in the run.
        state.ThumbnailRefreshAttempted = true;
        // Marking the file invalid here makes SaveSignaturesAsync return without storing anything.
        if (!IsUnchanged(state))
        {
            MarkChanged(state, run);
            return;
        }
        try
        {
            var result = await _thumbnails
                .RefreshThumbnailAsync(state.File, ct)
                .ConfigureAwait(false);
            if (!IsUnchanged(state))
            {
                MarkChanged(state, run);
                return;
            }
            // A null result means the refresh failed; the flag then stops the catalog signature
            // save for this file.
            if (result is null)
            {
                state.ThumbnailRefreshFailed = true;
                run.Issue(state.File.FullPath, "thumbnail-refresh-failed");
                return;
            }
            // The new thumbnail path is kept on the state so that FinishAsync prefers it over the
            // path from the catalog details.
            state.File = state.File with { ThumbnailPath = result.ThumbnailPath };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        { throw; }
        catch (Exception)
        {
            state.ThumbnailRefreshFailed = true;
            run.Issue(state.File.FullPath, "thumbnail-refresh-failed");
        }
    }

    /// <summary>
    /// For RAW files searched from original data, calls RawEmbeddedThumbnail.Forget once per file
    /// per run, before the file is hashed or fingerprinted.
    /// </summary>
    private static void EnsureRawPreviewFresh(FileState state, SearchRun run)
    {
        if (state.RawPreviewForgotten
            || run.Request.DataSource != DuplicateImageDataSource.Original
            || !MediaFileSupport.IsRawPath(state.File.FullPath)) return;
        RawEmbeddedThumbnail.Forget(state.File.FullPath);
        state.RawPreviewForgotten = true;
    }

    /// <summary>
    /// Compares live disk size, last write time and creation time with the recorded values. It
    /// returns false when the file is invalid or missing, when no creation time was recorded, or on
    /// I/O or permission errors.
    /// </summary>
    private static bool IsUnchanged(FileState file)
    {
        if (file.Invalid) return false;
        try
        {
            var info = new FileInfo(file.File.FullPath);
            // Refresh makes the FileInfo read current attributes from disk and not values it may
            // have cached.
            info.Refresh();
            return info.Exists && info.Length == file.File.Size
                && info.LastWriteTimeUtc == file.File.ModifiedUtc
                && file.File.CreatedUtc is { } created
                && info.CreationTimeUtc == created;
        }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException or System.Security.SecurityException)
        { return false; }
    }

    /// <summary>
    /// Marks the file invalid and records a "changed" issue; Issue deduplicates, so repeated calls
    /// leave one entry.
    /// </summary>
    private static void MarkChanged(FileState file, SearchRun run)
    {
        file.Invalid = true;
        run.Issue(file.File.FullPath, "changed");
    }

    private static bool SamePath(FileState left, FileState right) =>
        PathComparer.Equals(left.File.FullPath, right.File.FullPath);

    /// <summary>
    /// Holds all mutable state of one search: the observed files, the found groups, the issues, the
    /// counters and the optional reference.
    /// </summary>
    private sealed class SearchRun(
        DuplicateImageSearchRequest request,
        IProgress<DuplicateImageSearchProgress>? progress)
    {
        internal readonly DuplicateImageSearchRequest Request = request;
        internal readonly List<FileState> Files = [];
        internal readonly List<DuplicateImageGroup> Groups = [];
        internal readonly List<DuplicateImageSearchIssue> Issues = [];
        internal FileState? Reference;
        /// <summary>
        /// FilesIndexed counts unique eligible catalog paths; FilesChecked counts those that
        /// TryObserve found on disk, and a reference file outside the catalogs is not counted.
        /// </summary>
        internal int FilesIndexed;
        internal int FilesChecked;
        internal int CatalogsRead;
        /// <summary>
        /// Counts candidate pairs taken from the index, bounded by MaxVisualComparisons.
        /// </summary>
        internal int VisualComparisons;
        internal bool WasCancelled;
        internal bool ComparisonLimitReached;
        private IProgress<DuplicateImageSearchProgress>? _progress = progress;
        private readonly HashSet<string> _issueKeys = new(PathComparer);

        internal void Issue(string path, string reason)
        {
            // The key joins path and reason with a NUL, so the same path with the same reason is
            // recorded once. Issues added straight to the list at SearchCoreAsync's catalog step
            // skip this check.
            if (_issueKeys.Add(path + "\0" + reason))
                Issues.Add(new DuplicateImageSearchIssue(path, reason));
        }
        /// <summary>
        /// Members are copied to an array, so later changes to the caller's list do not reach the
        /// stored group; FindSimilarAsync re-publishes its group for that reason.
        /// </summary>
        internal void AddGroup(
            DuplicateImageMatchKind kind,
            IReadOnlyList<DuplicateImageMatch> members)
            => Groups.Add(new DuplicateImageGroup
            {
                Id = Guid.NewGuid().ToString("N"),
                Kind = kind,
                Members = members.ToArray(),
            });
        /// <summary>
        /// Each report carries the current number of groups found.
        /// </summary>
        internal void Report(DuplicateImageSearchStage stage,
            int completed, int total) => _progress?.Report(new(
                stage, completed, total, Groups.Count));
    }

    /// <summary>
    /// Runs the pipeline: read the catalogs, filter and observe the files, resolve the reference,
    /// find exact duplicates, optionally find similar images, then finish.
    /// </summary>
    private async Task<DuplicateImageSearchResult> SearchCoreAsync(
        DuplicateImageSearchRequest request,
        IProgress<DuplicateImageSearchProgress>? progress,
        CancellationToken ct)
    {
        var run = new SearchRun(request, progress);
        try
        {
            run.Report(DuplicateImageSearchStage.Reading, 0, 0);
            var catalogs = await _reader.ReadAsync(request, ct).ConfigureAwait(false);
            run.CatalogsRead = catalogs.CatalogsRead;
            run.Issues.AddRange(catalogs.Issues);
            var paths = new HashSet<string>(PathComparer);
            foreach (var row in catalogs.Files)
            {
                ct.ThrowIfCancellationRequested();
                // Rows must be previewable images and not videos; anything else is skipped without
                // an issue.
                if (!MediaFileSupport.IsPreviewableImagePath(row.FullPath)
                    || MediaFileSupport.IsVideoPath(row.FullPath)) continue;
                string fullPath;
                // Normalizing to a full path makes deduplication compare canonical paths; a path
                // that cannot be normalized becomes an "invalid-path" issue.
                try { fullPath = Path.GetFullPath(row.FullPath); }
                catch (Exception ex) when (ex is ArgumentException
                    or NotSupportedException or PathTooLongException)
                { run.Issue(row.FullPath, "invalid-path"); continue; }
                // Managed sidecar files are skipped, and for a duplicate path the first row is
                // kept; FilesIndexed counts only rows that pass both checks.
                if (CatalogStoragePathResolver.IsManagedSidecarPath(fullPath)
                    || !paths.Add(fullPath)) continue;
                run.FilesIndexed++;
                // Catalog hashes are cleared, so an exact match needs a hash computed in this run
                // or a vetted preview hash.
                if (TryObserve(row with
                {
                    FullPath = fullPath,
                    ContentSha256 = null,
                    VerifiedAtUtc = null,
                }, run, out var state))
                { run.Files.Add(state!); }
            }

            // If the reference cannot be resolved, the search finishes at once with no groups and
            // with the recorded issues.
            if (!string.IsNullOrWhiteSpace(request.ReferenceFilePath))
            {
                run.Reference = ResolveReference(
                    request.ReferenceFilePath, run);
                if (run.Reference is null)
                    return await FinishAsync(run, ct).ConfigureAwait(false);
            }

            // The exact pass always runs before the similar pass; FindSimilarAsync uses the
            // content hashes it computed to skip copies of files already grouped.
            await FindExactAsync(run, ct).ConfigureAwait(false);
            if (request.Mode == DuplicateImageSearchMode.Similar)
                await FindSimilarAsync(run, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        { run.WasCancelled = true; }
        return await FinishAsync(run, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the file's size, modified time and creation time from disk as the baseline that every
    /// later IsUnchanged call compares against. A missing file gives "missing", and I/O or
    /// permission errors give "unreadable".
    /// </summary>
    private static bool TryObserve(
        DuplicateImageFile file,
        SearchRun run,
        out FileState? state)
    {
        state = null;
        try
        {
            var info = new FileInfo(file.FullPath);
            info.Refresh();
            if (!info.Exists)
            { run.Issue(file.FullPath, "missing"); return false; }
            state = new FileState(file with
            {
                Size = info.Length,
                ModifiedUtc = info.LastWriteTimeUtc,
                CreatedUtc = info.CreationTimeUtc,
                ContentSha256 = null,
                VerifiedAtUtc = null,
            });
            run.FilesChecked++;
            return true;
        }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException or System.Security.SecurityException)
        {
            run.Issue(file.FullPath, "unreadable");
            return false;
        }
    }

    /// <summary>
    /// Applies the same filters as catalog rows. It reuses the existing state when the path is
    /// already among the files; otherwise it observes a standalone file with empty catalog ids, for
    /// which thumbnail refresh and catalog signature saves are skipped.
    /// </summary>
    private static FileState? ResolveReference(string path, SearchRun run)
    {
        if (!MediaFileSupport.IsPreviewableImagePath(path)
            || MediaFileSupport.IsVideoPath(path))
        { run.Issue(path, "reference-invalid"); return null; }
        try { path = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException
            or NotSupportedException or PathTooLongException)
        { run.Issue(path, "invalid-path"); return null; }
        if (CatalogStoragePathResolver.IsManagedSidecarPath(path))
        { run.Issue(path, "reference-invalid"); return null; }
        var existing = run.Files.FirstOrDefault(
            file => PathComparer.Equals(file.File.FullPath, path));
        if (existing is not null) return existing;
        if (!TryObserve(new DuplicateImageFile
        {
            CatalogId = Guid.Empty,
            FileId = Guid.Empty,
            CatalogDatabasePath = string.Empty,
            CatalogFolderPath = Path.GetDirectoryName(path) ?? string.Empty,
            RelativePath = Path.GetFileName(path),
            FullPath = path,
        }, run, out var state)) return null;
        // TryObserve counted this file, but a standalone reference is not one of the catalog
        // files, so the count is undone.
        run.FilesChecked--;
        state!.File = state.File with
        {
            IndexedSize = state.File.Size,
            IndexedModifiedUtc = state.File.ModifiedUtc,
        };
        return state;
    }

    /// <summary>
    /// With a reference, it collects files identical to it; without one, it hashes files bucketed
    /// by size and groups equal hashes.
    /// </summary>
    private async Task FindExactAsync(SearchRun run, CancellationToken ct)
    {
        var files = run.Files;
        var reference = run.Reference;
        if (reference is not null)
        {
            // If the reference cannot be hashed, the exact pass ends with no group.
            if (!await EnsureHashAsync(reference, run, ct).ConfigureAwait(false))
                return;
            var matches = new List<DuplicateImageMatch>
            { Match(reference, reference: true) };
            // With preview data, only same-size files are hashed; with original data, every other
            // file is hashed, even though the size check in the loop still decides the match.
            var candidates = files.Where(left => !SamePath(left, reference)
                && (run.Request.DataSource == DuplicateImageDataSource.Original
                    || left.File.Size == reference.File.Size)).ToList();
            try
            {
                for (var i = 0; i < candidates.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var file = candidates[i];
                    if (await EnsureHashAsync(file, run, ct).ConfigureAwait(false)
                        && file.File.Size == reference.File.Size
                        && file.File.ContentSha256 == reference.File.ContentSha256)
                        matches.Add(Match(file));
                    run.Report(DuplicateImageSearchStage.ExactDuplicates,
                        i + 1, candidates.Count);
                }
            }
            finally
            {
                if (matches.Count > 1)
                    run.AddGroup(DuplicateImageMatchKind.Exact, matches);
            }
            return;
        }

        // With preview data, size buckets of one file are skipped because they cannot hold an
        // exact match. For sizes 10, 10 and 20, preview data hashes two files and original data
        // hashes three.
        var groups = files.GroupBy(m => m.File.Size)
            .Where(group => run.Request.DataSource == DuplicateImageDataSource.Original
                || group.Count() > 1)
            .ToList();
        // The total is the number of files to hash, which is used only for progress.
        var total = groups.Sum(group => group.Count());
        var completed = 0;
        foreach (var group in groups)
        {
            var candidates = new List<FileState>();
            try
            {
                foreach (var file in group)
                {
                    ct.ThrowIfCancellationRequested();
                    if (await EnsureHashAsync(file, run, ct).ConfigureAwait(false))
                        candidates.Add(file);
                    run.Report(DuplicateImageSearchStage.ExactDuplicates,
                        ++completed, total);
                }
            }
            finally
            {
                // Groups the files hashed so far, even after a cancellation, by their hash string
                // using the default comparer; only hashes shared by two or more files form a
                // group.
                foreach (var hashGroup in candidates
                    .GroupBy(file => file.File.ContentSha256!)
                    .Where(group => group.Count() > 1))
                    run.AddGroup(DuplicateImageMatchKind.Exact,
                        hashGroup.Select(each => Match(each)).ToArray());
            }
        }
    }

    private static DuplicateImageMatch Match(
        FileState file,
        bool reference = false,
        int? p = null,
        int? d = null,
        double? similarity = null) => new()
        { File = file.File, IsReference = reference,
          PHashDistance = p, DHashDistance = d, Similarity = similarity };

    /// <summary>
    /// Re-validates the groups against disk, enriches the member records with catalog details,
    /// validates again, builds the result, saves the report and reports Finished.
    /// </summary>
    private async Task<DuplicateImageSearchResult> FinishAsync(
        SearchRun run,
        CancellationToken ct)
    {
        // Caches each path's validity so a file is checked against disk once per pass.
        var valid = new Dictionary<string, bool>(PathComparer);
        var groups = new List<DuplicateImageGroup>();
        foreach (var group in run.Groups)
        {
            // A group whose first member, the anchor or reference, is no longer valid is dropped
            // entirely; otherwise invalid members are removed and at least two must remain. For
            // example, [A, B, C] with B changed becomes [A, C], while with A changed it is
            // dropped.
            if (!Valid(group.Members[0])) continue;
            var strict = group.Members.Where(Valid).ToArray();
            if (strict.Length > 1) groups.Add(group with { Members = strict });
        }

        var enriched = new Dictionary<string, DuplicateImageFile>(PathComparer);
        // Each distinct path is enriched once, even when it appears in several groups; it is first
        // stored as itself, so a cancellation still leaves a usable record.
        foreach (var file in groups.SelectMany(group => group.Members).Select(m => m.File))
        {
            if (enriched.ContainsKey(file.FullPath)) continue;
            enriched[file.FullPath] = file;
            if (ct.IsCancellationRequested)
            {
                run.WasCancelled = true;
                break;
            }
            // Files with no catalog database, such as a standalone reference, keep their own
            // record.
            if (string.IsNullOrWhiteSpace(file.CatalogDatabasePath)) continue;
            try
            {
                var details = await _reader.ReadDetailsAsync(file, ct).ConfigureAwait(false);
                // Catalog details fill in the remaining fields, but identity, revision,
                // signatures, observed metadata and the proven hash come from this run. For the
                // thumbnail, width and height, the run's value is used when present.
                if (details is not null)
                    enriched[file.FullPath] = details with
                    {
                        CatalogId = file.CatalogId,
                        CatalogFolderPath = file.CatalogFolderPath,
                        CatalogDatabasePath = file.CatalogDatabasePath,
                        FileId = file.FileId,
                        RelativePath = file.RelativePath,
                        FullPath = file.FullPath,
                        CatalogRevision = file.CatalogRevision,
                        CachedSignatures = file.CachedSignatures,
                        PreviousSignatures = file.PreviousSignatures,
                        IndexedSize = file.IndexedSize,
                        IndexedModifiedUtc = file.IndexedModifiedUtc,
                        // Observed file metadata and exact-content proof take
                        // precedence over a catalog thumbnail snapshot.
                        Size = file.Size, ModifiedUtc = file.ModifiedUtc,
                        CreatedUtc = file.CreatedUtc,
                        ContentSha256 = file.ContentSha256,
                        VerifiedAtUtc = file.VerifiedAtUtc,
                        ThumbnailPath = file.ThumbnailPath ?? details.ThumbnailPath,
                        Width = file.Width ?? details.Width,
                        Height = file.Height ?? details.Height,
                    };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            { run.WasCancelled = true; break; }
            catch (Exception)
            { run.Issue(file.FullPath, "details-unavailable"); }
        }

        // Members not enriched, for example after a cancellation, keep their original record
        // through the fallback.
        groups = groups.Select(group => group with
        {
            Members = group.Members
                .Select(member => member with { File = enriched.GetValueOrDefault(
                    member.File.FullPath, member.File) }).ToArray()
        }).ToList();
        // Clearing the cache makes the second pass check disk again, since time has passed during
        // the detail reads.
        valid.Clear();
        groups = groups.Where(group => Valid(group.Members[0])).Select(group => group with
        {
            Members = group.Members.Where(Valid).ToArray()
        }).Where(group => group.Members.Count > 1).ToList();
        var result = new DuplicateImageSearchResult
        {
            Request = run.Request, Groups = groups,
            Issues = run.Issues.ToArray(),
            FilesIndexed = run.FilesIndexed, FilesChecked = run.FilesChecked,
            CatalogsRead = run.CatalogsRead,
            VisualComparisons = run.VisualComparisons,
            WasCancelled = run.WasCancelled,
            ComparisonLimitReached = run.ComparisonLimitReached,
        };
        // Uses CancellationToken.None so a cancelled search still stores its partial result; a
        // save failure is appended as an issue with an empty path.
        if (_reports is not null)
        {
            try { await _reports.SaveAsync(result, CancellationToken.None)
                .ConfigureAwait(false); }
            catch (Exception) { result = result with { Issues = result.Issues.Append(
                new DuplicateImageSearchIssue(string.Empty, "report-save-failed")).ToArray() }; }
        }
        // The Finished report gives FilesChecked as completed and FilesIndexed as total.
        run.Report(DuplicateImageSearchStage.Finished, run.FilesChecked, run.FilesIndexed);
        return result;

        // A member is valid when it has a hash, a verification time and an unchanged file on disk;
        // an invalid member also records a "changed" issue.
        bool Valid(DuplicateImageMatch match)
        {
            if (valid.TryGetValue(match.File.FullPath, out var known)) return known;
            var ok = match.File.ContentSha256 is not null
                && match.File.VerifiedAtUtc.HasValue
                && IsUnchanged(new FileState(match.File));
            valid[match.File.FullPath] = ok;
            if (!ok) run.Issue(match.File.FullPath, "changed");
            return ok;
        }
    }

    /// <summary>
    /// Ensures the file has a verified content hash. The order is: reject invalid or changed files,
    /// reuse a hash already proven, accept a well-formed cached hash for preview data, and
    /// otherwise compute the hash, then recheck and save.
    /// </summary>
    private async Task<bool> EnsureHashAsync(
        FileState state, SearchRun run, CancellationToken ct)
    {
        if (state.Invalid) return false;
        if (!IsUnchanged(state)) { MarkChanged(state, run); return false; }
        if (state.File.ContentSha256 is not null
            && state.File.VerifiedAtUtc.HasValue) return true;
        // state.Signatures is non-null only for the current revision, so a cached hash is reused
        // only when size and times still match; it is upper-cased before being stored.
        if (run.Request.DataSource == DuplicateImageDataSource.Preview
            && state.Signatures is { ContentSha256: { } previewHash }
            && IsSha256(previewHash))
        {
            state.File = state.File with
            {
                ContentSha256 = previewHash.ToUpperInvariant(),
                VerifiedAtUtc = state.Signatures.ContentComputedAtUtc
                    ?? DateTime.UtcNow,
            };
            return true;
        }
        // Hashing takes time, so the disk is checked again after it.
        EnsureRawPreviewFresh(state, run);
        var hash = await _hashes.ComputeContentHashAsync(state.File.FullPath, ct)
            .ConfigureAwait(false);
        if (!IsUnchanged(state)) { MarkChanged(state, run); return false; }
        if (string.IsNullOrWhiteSpace(hash))
        {
            run.Issue(state.File.FullPath, "hash-failed");
            state.Invalid = true;
            return false;
        }
        var now = DateTime.UtcNow;
        state.File = state.File with { ContentSha256 = hash, VerifiedAtUtc = now };
        var hashedSignatures = CurrentSignatures(state);
        var cachedHash = hashedSignatures.ContentSha256
            ?? state.OriginalSignatures?.ContentSha256;
        // Unless fingerprints were computed in this run, the visual fields are dropped when the
        // new hash differs from the cached one, or when original data has no cached hash. For
        // example, a cached hash AB… against a new CD… saves the signatures without the old
        // fingerprints.
        if (!state.VisualComputedThisRun
            && (cachedHash is not null
                && !string.Equals(cachedHash, hash, StringComparison.OrdinalIgnoreCase)
                || run.Request.DataSource == DuplicateImageDataSource.Original
                    && cachedHash is null))
        {
            hashedSignatures = hashedSignatures with
            {
                VisualFingerprintProfile = null,
                DHash64 = null,
                PHash64 = null,
                SourceWidth = null,
                SourceHeight = null,
                VisualComputedAtUtc = null,
            };
        }
        await SaveSignaturesAsync(
            state, hashedSignatures with { ContentSha256 = hash,
                ContentComputedAtUtc = now }, run, ct).ConfigureAwait(false);
        // SaveSignaturesAsync may mark the file changed, and then the hash is not reported as
        // usable.
        return !state.Invalid;
    }

    /// <summary>
    /// Chooses the expected profile from whether the path is RAW. Preview data reuses cached
    /// fingerprints only under that profile with positive dimensions; otherwise they are computed,
    /// then rechecked against disk, checked for profile and dimensions, and saved.
    /// </summary>
    private async Task<VisualFingerprintComputationResult?> GetFingerprintAsync(
        FileState state, SearchRun run, CancellationToken ct)
    {
        var rawPreviewInput = MediaFileSupport.IsRawPath(state.File.FullPath);
        var profile = rawPreviewInput
            ? "dhash64_phash64_v1_raster1_raw_embedded_thumb_320q60"
            : "dhash64_phash64_v1_raster1_original";
        var signatures = state.Signatures;
        if (run.Request.DataSource == DuplicateImageDataSource.Preview
            && signatures is {
                DHash64: { } dhash,
                PHash64: { } phash,
                SourceWidth: > 0,
                SourceHeight: > 0,
            } && signatures.VisualFingerprintProfile == profile)
        {
            return new VisualFingerprintComputationResult
            {
                DHash64 = dhash, PHash64 = phash,
                SourceWidth = signatures.SourceWidth.Value,
                SourceHeight = signatures.SourceHeight.Value,
                FingerprintProfile = profile,
            };
        }

        EnsureRawPreviewFresh(state, run);
        var id = await _fingerprints.ComputeImageFingerprintsAsync(
            state.File.FullPath, ct: ct).ConfigureAwait(false);
        if (!IsUnchanged(state))
        { MarkChanged(state, run); return null; }
        // A result under another profile, or with non-positive dimensions, is treated as
        // unavailable; it is not saved or used.
        if (id is null || id.FingerprintProfile != profile
            || id.SourceWidth <= 0 || id.SourceHeight <= 0)
            return null;
        // Set before saving, so EnsureHashAsync does not later strip these fingerprints from the
        // signatures it saves.
        state.VisualComputedThisRun = true;
        await SaveSignaturesAsync(state, CurrentSignatures(state) with
        {
            VisualFingerprintProfile = id.FingerprintProfile,
            DHash64 = id.DHash64,
            PHash64 = id.PHash64,
            SourceWidth = id.SourceWidth,
            SourceHeight = id.SourceHeight,
            VisualComputedAtUtc = DateTime.UtcNow,
        }, run, ct).ConfigureAwait(false);
        return id;
    }

    /// <summary>
    /// First gathers fingerprints for the files, then, within each profile, lets each unassigned
    /// anchor collect the later files that pass the hash, aspect and pixel checks.
    /// </summary>
    private async Task FindSimilarAsync(SearchRun run, CancellationToken ct)
    {
        var reference = run.Reference;
        // The reference is placed first, so it has the lowest index in its profile group and can
        // reach every candidate, since only higher indexes are compared.
        var source = reference is null
            ? run.Files
            : new[] { reference }.Concat(run.Files.Where(m => !SamePath(m, reference))).ToList();
        var visuals = new List<VisualState>();
        // The first file with each hash acts as the representative; later files with the same hash
        // are already in an exact group.
        var exactRepresentatives = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < source.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = source[i];
            var duplicateRepresentative = run.Reference is null
                && file.File.ContentSha256 is { } sourceHash
                && !exactRepresentatives.Add(sourceHash);
            var exactReferenceMatch = run.Reference is not null
                && !SamePath(file, run.Reference)
                && file.File.ContentSha256 is { } valueHash
                && valueHash == run.Reference.File.ContentSha256;
            // With data sources other than original, such files are skipped entirely; with
            // original data they are still fingerprinted, so signatures get saved, and then
            // excluded further down.
            if ((duplicateRepresentative || exactReferenceMatch)
                && run.Request.DataSource != DuplicateImageDataSource.Original)
                continue;
            try
            {
                if (!IsUnchanged(file)) { MarkChanged(file, run); continue; }
                if (SytaRio.Core.Models.MediaFileSupport.IsAstroPath(file.File.FullPath))
                { run.Issue(file.File.FullPath, "visual-unsupported"); continue; }
                var visualIdentity = await GetFingerprintAsync(file, run, ct)
                    .ConfigureAwait(false);
                if (!IsUnchanged(file)) { MarkChanged(file, run); continue; }
                if (visualIdentity is null)
                { run.Issue(file.File.FullPath, "fingerprint-unavailable"); continue; }
                if (duplicateRepresentative || exactReferenceMatch) continue;
                // Only files that passed every check enter the visual list, and the list keeps the
                // source order.
                visuals.Add(new VisualState(
                    file,
                    visualIdentity.FingerprintProfile,
                    visualIdentity.SourceWidth / (double)visualIdentity.SourceHeight,
                    visualIdentity.DHash64,
                    visualIdentity.PHash64));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { run.Issue(file.File.FullPath, "visual-unsupported"); }
            run.Report(DuplicateImageSearchStage.SimilarityCandidates,
                i + 1, source.Count);
        }

        // Hashes are compared only among files fingerprinted with the same profile.
        foreach (var profileGroup in visuals.GroupBy(file => file.Profile))
        {
            var visualsForProfile = profileGroup.ToList();
            // Candidates returned by the index are used as positions in visualsForProfile, which
            // follows the order of the Add calls.
            var index = new DuplicateImageHammingIndex();
            foreach (var visual in visualsForProfile)
                index.Add(visual.PHash);
            // Candidates already placed in a group are skipped both as anchors and as candidates;
            // an anchor always has a lower index than its candidates, so it is never revisited.
            var assigned = new HashSet<int>();
            for (var anchorIndex = 0; anchorIndex < visualsForProfile.Count;
                anchorIndex++)
            {
                ct.ThrowIfCancellationRequested();
                if (assigned.Contains(anchorIndex)) continue;
                var anchorVisual = visualsForProfile[anchorIndex];
                // With a reference, only the reference acts as anchor.
                if (run.Reference is not null
                    && !SamePath(anchorVisual.State, run.Reference)) continue;
                // The anchor image is loaded lazily, at most once per anchor, and only after a
                // candidate passes the hash filters.
                NormalizedDuplicateImage? anchorImage = null;
                var members = new List<DuplicateImageMatch>();
                int? publishedGroup = null;
                foreach (var candidateIndex in index.FindCandidates(
                    anchorVisual.PHash, ct))
                {
                    if (candidateIndex <= anchorIndex
                        || assigned.Contains(candidateIndex)) continue;
                    var candidate = visualsForProfile[candidateIndex];
                    // The budget is checked before counting, so VisualComparisons never exceeds
                    // MaxVisualComparisons; hitting it ends the whole pass after this anchor.
                    if (run.VisualComparisons >= run.Request.MaxVisualComparisons)
                    {
                        run.ComparisonLimitReached = true;
                        break;
                    }
                    run.VisualComparisons++;
                    // The index gives candidates, but the exact bit distance is checked here;
                    // hashes differing in 3 bits give 3, which passes when the radius is 3 or
                    // more.
                    var pDistance = BitOperations.PopCount(
                        anchorVisual.PHash ^ candidate.PHash);
                    if (pDistance > run.Request.MaxPHashDistance) continue;
                    var dDistance = BitOperations.PopCount(
                        anchorVisual.DHash ^ candidate.DHash);
                    // The dHash may differ by at most 10 bits, and the aspects by at most 0.025 in
                    // log ratio: 1.5 against 1.52 gives about 0.013 and passes, while 1.5 against
                    // 1.6 gives about 0.065 and is rejected.
                    if (dDistance > 10 || Math.Abs(Math.Log(
                        anchorVisual.Aspect / candidate.Aspect)) > 0.025) continue;

                    try
                    {
                        // A changed anchor ends the search for this anchor, while a changed
                        // candidate skips only that candidate; both files are checked before and
                        // after the costly load and compare.
                        if (!IsUnchanged(anchorVisual.State))
                        { MarkChanged(anchorVisual.State, run); break; }
                        if (!IsUnchanged(candidate.State))
                        { MarkChanged(candidate.State, run); continue; }
                        anchorImage ??= _normalizer.Load(
                            anchorVisual.State.File.FullPath, 768, ct);
                        var candidateImage = _normalizer.Load(
                            candidate.State.File.FullPath, 768, ct);
                        var similarity = DuplicateImageNormalizer.Compare(
                            anchorImage, candidateImage, ct);
                        if (!IsUnchanged(anchorVisual.State))
                        { MarkChanged(anchorVisual.State, run); break; }
                        if (!IsUnchanged(candidate.State))
                        { MarkChanged(candidate.State, run); continue; }
                        // A similarity of zero or below rejects the pair.
                        if (similarity <= 0) continue;

                        // Original dimensions are copied to the record only when the normalized
                        // image reports this raster profile.
                        if (anchorImage.Profile == "duplicates-raster-v1-srgb-alpha-oriented-lanczos")
                            anchorVisual.State.File = anchorVisual.State.File with
                            {
                                Width = anchorImage.OriginalWidth,
                                Height = anchorImage.OriginalHeight,
                            };
                        if (candidateImage.Profile == "duplicates-raster-v1-srgb-alpha-oriented-lanczos")
                            candidate.State.File = candidate.State.File with
                            {
                                Width = candidateImage.OriginalWidth,
                                Height = candidateImage.OriginalHeight,
                            };

                        // Both files need a verified hash for FinishAsync to keep them; the
                        // candidate is hashed only if the anchor succeeded, and files hashed
                        // earlier return at once.
                        var exactStateReady =
                            await EnsureHashAsync(anchorVisual.State, run, ct)
                            .ConfigureAwait(false);
                        if (exactStateReady)
                            exactStateReady =
                                await EnsureHashAsync(candidate.State, run, ct)
                                .ConfigureAwait(false);
                        if (!exactStateReady) continue;
                        // The anchor enters as the first member, with zero distances and
                        // similarity 1, only once the first candidate is accepted; FinishAsync
                        // relies on it being first.
                        if (members.Count == 0)
                            members.Add(Match(
                                anchorVisual.State,
                                reference: reference is not null
                                    && SamePath(anchorVisual.State, reference),
                                p: 0,
                                d: 0,
                                similarity: 1));
                        members.Add(Match(
                            candidate.State,
                            p: pDistance,
                            d: dDistance,
                            similarity: similarity));
                        assigned.Add(candidateIndex);
                        // The first accepted candidate publishes the group and remembers its
                        // index, which stays valid because Groups is only appended to. Later
                        // candidates replace that entry with a fresh array, since AddGroup copied
                        // the list. The RAW embedded-thumbnail profile gives SimilarPreview.
                        if (publishedGroup is null)
                        {
                            run.AddGroup(anchorVisual.Profile
                                == "dhash64_phash64_v1_raster1_raw_embedded_thumb_320q60"
                                    ? DuplicateImageMatchKind.SimilarPreview
                                    : DuplicateImageMatchKind.Similar,
                                members);
                            publishedGroup = run.Groups.Count - 1;
                        }
                        else
                            run.Groups[publishedGroup.Value] = run.Groups[publishedGroup.Value]
                                with { Members = members.ToArray() };
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    { run.Issue(candidate.State.File.FullPath, "visual-failed"); }
                    // This is reached only after an accepted candidate or a caught failure,
                    // because every continue above skips it; progress is shown as comparisons used
                    // against the budget.
                    run.Report(DuplicateImageSearchStage.VisualComparisons,
                        run.VisualComparisons, run.Request.MaxVisualComparisons);
                }
                // An exhausted budget ends the whole similar pass, including any remaining
                // profiles.
                if (run.ComparisonLimitReached)
                    return;
                // Releases the anchor's normalized image before the next anchor.
                anchorImage = null;
            }
        }
    }
}
