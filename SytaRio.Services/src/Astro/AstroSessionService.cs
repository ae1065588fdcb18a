using System.Globalization;
using SytaRio.Astro;
using SytaRio.Astro.Imaging;
using SytaRio.Astro.Measure;
using SytaRio.Astro.Register;
using SytaRio.Core.Engine;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using SytaRio.Data.Repositories;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.Astro;

/// <summary>
/// Turns a folder of telescope frames into sessions and keeps them in the catalogue.
///
/// Grouping works from each file's metadata alone; pixels are only read when two sessions are
/// compared by their stars.
///
/// The database is a cache of the scan. A rescan replaces the scanned sessions, applying the joins a
/// person made. A folder is the unit of work: every call holds the folder's work access while it runs.
///
/// Primary API: <see cref="RescanAsync"/>.
/// </summary>
public sealed class AstroSessionService : IAstroSessionService
{
    private readonly IAstroFileReader _reader;
    private readonly AstroSessionRepository _repository;
    private readonly AstroFrameAnalysisRepository _analyses;
    private readonly AstroRegistrationRepository _registrations;
    private readonly ILogger<AstroSessionService> _logger;

    /// <inheritdoc />
    public AstroSessionService(
        IAstroFileReader reader,
        AstroSessionRepository repository,
        AstroFrameAnalysisRepository analyses,
        AstroRegistrationRepository registrations,
        ILogger<AstroSessionService> logger)
    {
        _reader = reader;
        _repository = repository;
        _analyses = analyses;
        _registrations = registrations;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<AstroSessionScanResult> RescanAsync(
        string catalogFolderPath,
        IProgress<AstroSessionScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        string folder = NormalizeFolder(catalogFolderPath);
        await using var access = await CatalogWorkAccess.AcquireFoldersAsync([folder], ct).ConfigureAwait(false);

        // A subfolder that cannot be read is skipped rather than counted against the others, and a
        // frame whose header cannot be read is one unreadable frame, never the folder.
        var walk = EnumerateCandidates(folder);
        var paths = walk.Files;
        var descriptors = new List<AstroFrameDescriptor>(paths.Count);
        int unreadable = 0;

        for (int i = 0; i < paths.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            string path = paths[i];
            // Examined is the count of files finished before this one, so it runs from 0 to Total
            // - 1 here. The report after the loop brings it to Total.
            progress?.Report(new AstroSessionScanProgress { Examined = i, Total = paths.Count, CurrentFileName = Path.GetFileName(path) });

            AstroFrameMetadata? metadata = _reader.TryReadMetadata(path, ct);
            if (metadata is null)
            {
                unreadable++;
                continue;
            }

            AstroFrameTypeDecision type = AstroFrameTypeClassifier.Classify(path, metadata.FrameTypeRaw, metadata.ExposureSeconds);
            descriptors.Add(new AstroFrameDescriptor
            {
                RelativePath = Path.GetRelativePath(folder, path).Replace('\\', '/'),
                FrameType = type,
                Object = metadata.Object, Filter = metadata.Filter, Instrument = metadata.Instrument,
                Telescope = metadata.Telescope, FocalLengthMm = metadata.FocalLengthMm,
                Binning = FormatBinning(metadata), Gain = metadata.Gain, ExposureSeconds = metadata.ExposureSeconds,
                Width = metadata.Width, Height = metadata.Height, Observed = metadata.Observed,
            });
        }

        progress?.Report(new AstroSessionScanProgress { Examined = paths.Count, Total = paths.Count });

        string database = CatalogStoragePathResolver.ResolveDatabasePath(folder, true);

        // Curation is read once, up front, and handed to the merge step: the grouping it produces
        // depends on what the person merged last time, not only on the evidence in the files.
        var merges = await _repository.GetMergesAsync(database, ct).ConfigureAwait(false);
        // Files are grouped first, then the user's joins are applied to the grouping. This lets a
        // join take effect on the groups this scan produced.
        IReadOnlyList<AstroFrameGroup> groups = AstroSessionMerger.Apply(
            AstroSessionGrouper.Group(descriptors, ct: ct), merges);

        // SQLite is the cache; the files on disk are the source of truth. So the payload is built
        // afresh from the scan and replaces the stored sessions.
        var payload = groups.Select(ToRecord).ToList();
        int written = await _repository.ReplaceSessionsAsync(database, payload, ct).ConfigureAwait(false);

        // Only frames whose header was read are counted; unreadable ones are counted separately.
        int unknownType = descriptors.Count(d => d.FrameType.Type == AstroFrameType.Unknown);
        _logger.LogInformation(
            "[ASTRO-SESSION] Scanned {Folder}: {Examined} frames, {Unreadable} unreadable, {Unknown} of unknown type, {Sessions} sessions.",
            folder, descriptors.Count, unreadable, unknownType, written);

        // This runs on walk.Files, not on descriptors. A frame whose header could not be read is
        // still on disk, so its measurements and registrations are kept.
        int forgotten = await ForgetMissingAsync(database, walk, folder, ct).ConfigureAwait(false);
        // Pixels are read only after the sessions are saved and missing frames are forgotten. A
        // cancellation during the star comparison leaves those writes in place.
        var sameField = FindSameField(folder, groups, progress, ct);

        return new AstroSessionScanResult
        {
            FramesExamined = descriptors.Count,
            FramesUnreadable = unreadable,
            FramesOfUnknownType = unknownType,
            SessionsWritten = written,
            Sessions = payload.Select(static p => p.Session).ToList(),
            SameField = sameField,
            FramesForgotten = forgotten,
        };
    }

    /// <inheritdoc />
    public async Task<AstroSessionScanResult> ForgetAndRescanAsync(
        string catalogFolderPath,
        IProgress<AstroSessionScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        string folder = NormalizeFolder(catalogFolderPath);
        await using var access = await CatalogWorkAccess.AcquireFoldersAsync([folder], ct).ConfigureAwait(false);

        string database = CatalogStoragePathResolver.ResolveDatabasePath(folder, true);
        // Sessions and joins are dropped first, then measurements and registrations. The rescan
        // then finds no merges and groups from the files alone.
        int forgotten = await _repository.ForgetAsync(database, ct).ConfigureAwait(false);
        int cleared = await _analyses.ClearAsync(database, ct).ConfigureAwait(false);
        int registrations = await _registrations.ClearAsync(database, ct).ConfigureAwait(false);
        _logger.LogInformation(
            "[ASTRO-SESSION] {Folder} was forgotten at the user's request: {Sessions} session(s), {Analyses} measurement(s) and {Registrations} registration(s) removed, along with every keep, reject and join.",
            folder, forgotten, cleared, registrations);

        // The rescan acquires the folder's access again while this method still holds it.
        return await RescanAsync(folder, progress, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<AstroSessionScanResult> MergeSessionsAsync(
        string catalogFolderPath,
        IReadOnlyList<string> sessionKeys,
        IProgress<AstroSessionScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sessionKeys);
        string folder = NormalizeFolder(catalogFolderPath);
        await using var access = await CatalogWorkAccess.AcquireFoldersAsync([folder], ct).ConfigureAwait(false);

        string database = CatalogStoragePathResolver.ResolveDatabasePath(folder, true);
        // The join is stored before the rescan so GetMergesAsync picks it up and the new grouping
        // reflects it.
        string target = await _repository.MergeAsync(database, sessionKeys, ct).ConfigureAwait(false);
        _logger.LogInformation(
            "[ASTRO-SESSION] {Count} sessions were joined by hand into {Key}.", sessionKeys.Count, target);

        return await RescanAsync(folder, progress, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<AstroSessionScanResult> SeparateSessionAsync(
        string catalogFolderPath,
        string mergedKey,
        IProgress<AstroSessionScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        string folder = NormalizeFolder(catalogFolderPath);
        await using var access = await CatalogWorkAccess.AcquireFoldersAsync([folder], ct).ConfigureAwait(false);

        string database = CatalogStoragePathResolver.ResolveDatabasePath(folder, true);
        // The removed join is gone before the rescan, so the sessions it had joined come back
        // separately.
        int removed = await _repository.UnmergeAsync(database, mergedKey, ct).ConfigureAwait(false);
        _logger.LogInformation(
            "[ASTRO-SESSION] A join of {Count} session(s) was undone: {Key}.", removed, mergedKey);

        return await RescanAsync(folder, progress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks whether the sessions that differ only by rotation are the same target at all, and records
    /// what it found.
    ///
    /// The fields have to have stars in them and share enough of them to agree on an alignment.
    /// A pair found to be the same target is reported but kept as separate sessions, so nothing is
    /// merged on appearances.
    /// </summary>
    private IReadOnlyList<AstroFieldReport> FindSameField(
        string folder,
        IReadOnlyList<AstroFrameGroup> groups,
        IProgress<AstroSessionScanProgress>? progress,
        CancellationToken ct)
    {
        IReadOnlyList<AstroFieldCandidate> candidates = AstroFieldCandidates.Find(groups, true);
        // With no candidate pairs no pixels are read at all.
        if (candidates.Count == 0)
        {
            return [];
        }

        _logger.LogInformation(
            "[ASTRO-SESSION] {Count} pair(s) of sessions were shot on the same rig the other way round; asking their stars whether they are the same target.",
            candidates.Count);

        var stars = new Dictionary<int, IReadOnlyList<DetectedStar>>();
        // The result is cached per group, including null, so a group whose file failed is not read
        // again for another pair.
        IReadOnlyList<DetectedStar>? Stars(int index)
        {
            if (stars.TryGetValue(index, out var cached))
            {
                return cached;
            }

            // Frames with no positive size are passed over. A group with none gives null, and
            // every pair it is in is skipped.
            var frame = groups[index].Frames.FirstOrDefault(f => f.Width > 0 && f.Height > 0);
            var detected = frame is null ? null : Detect(Path.Combine(folder, frame.RelativePath.Replace('/', Path.DirectorySeparatorChar)), ct);
            stars[index] = detected;
            return detected;
        }

        var reports = new List<AstroFieldReport>();
        foreach (var candidate in candidates)
        {
            ct.ThrowIfCancellationRequested();
            if (progress is not null)
            {
                // During the comparison phase Examined and Total are both 0, and the current name
                // is the first session's key rather than a file name.
                progress.Report(new AstroSessionScanProgress { Examined = 0, Total = 0, CurrentFileName = groups[candidate.First].SessionKey });
            }

            var fromStars = Stars(candidate.First);
            var toStars = Stars(candidate.Second);
            // A pair where either side gave no stars produces no report and no log line.
            if (fromStars is null || toStars is null)
            {
                continue;
            }

            var from = groups[candidate.First].Frames[0];
            var to = groups[candidate.Second].Frames[0];

            FieldMatch match = FieldIdentity.Compare(fromStars, toStars, from.Width, from.Height, to.Width, to.Height, ct: ct);
            if (!match.SameField)
            {
                _logger.LogInformation(
                    "[ASTRO-SESSION] {First} and {Second} are not the same field: {Reason}.",
                    groups[candidate.First].SessionKey, groups[candidate.Second].SessionKey, match.Reason);
                continue;
            }

            _logger.LogInformation(
                "[ASTRO-SESSION] {First} and {Second} are the same target: {Stars} stars agree to {Residual:0.00} px, the field is turned {Angle:0.0} deg, and they share {Overlap:P0} of the frame. They are kept as separate sessions.",
                groups[candidate.First].SessionKey, groups[candidate.Second].SessionKey,
                match.InlierCount, match.ResidualRms, match.RotationDegrees, match.OverlapFraction);
            reports.Add(new AstroFieldReport(
                groups[candidate.First].SessionKey, groups[candidate.Second].SessionKey,
                match.InlierCount, match.ResidualRms, match.RotationDegrees, match.OverlapFraction));
        }

        return reports;
    }

    private IReadOnlyList<DetectedStar>? Detect(string filePath, CancellationToken ct)
    {
        try
        {
            using var source = _reader.Open(filePath, ct);
            if (source is null)
            {
                return null;
            }

            // The second plane, or the only one of a single-plane frame.
            var plane = source.GetChannel(Math.Min(1, source.ChannelCount - 1), ct);
            var background = BackgroundEstimator.Estimate(plane, ct: ct);
            return StarDetector.Detect(plane, background, source.WhiteLevel, ct: ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // One file that will not give up its stars leaves only its pairwise answer unavailable.
            _logger.LogWarning(ex, "[ASTRO-SESSION] {File} could not be read while comparing fields.", filePath);
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AstroSessionRecord>> GetSessionsAsync(
        string catalogFolderPath,
        CancellationToken ct = default)
    {
        string folder = NormalizeFolder(catalogFolderPath);
        await using var access = await CatalogWorkAccess.AcquireFoldersAsync([folder], ct).ConfigureAwait(false);

        return await _repository.GetSessionsAsync(ResolveDatabase(folder), ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AstroSessionFrame>> GetFramesAsync(
        string catalogFolderPath,
        Guid sessionId,
        CancellationToken ct = default)
    {
        string folder = NormalizeFolder(catalogFolderPath);
        await using var access = await CatalogWorkAccess.AcquireFoldersAsync([folder], ct).ConfigureAwait(false);

        return await _repository.GetFramesAsync(ResolveDatabase(folder), sessionId, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task SetInclusionAsync(
        string catalogFolderPath,
        Guid sessionId,
        string relativePath,
        AstroSessionInclusion inclusion,
        CancellationToken ct = default)
    {
        string folder = NormalizeFolder(catalogFolderPath);
        await using var access = await CatalogWorkAccess.AcquireFoldersAsync([folder], ct).ConfigureAwait(false);

        await _repository.SetInclusionAsync(ResolveDatabase(folder), sessionId, relativePath, inclusion, ct)
            .ConfigureAwait(false);
    }

    private static (AstroSessionRecord Session, IReadOnlyList<AstroSessionFrame> Frames) ToRecord(AstroFrameGroup group)
    {
        // The id is minted on every call. Each frame takes the same id so it stays tied to this
        // record.
        var sessionId = Guid.NewGuid();
        // Assumes every group has at least one frame. The session's descriptive fields are taken
        // from that first frame.
        var first = group.Frames[0];

        var session = new AstroSessionRecord
        {
            SessionId = sessionId,
            SessionKey = group.SessionKey,
            DisplayName = BuildDisplayName(group),
            FrameType = group.FrameType,
            Object = first.Object,
            Filter = first.Filter,
            Instrument = first.Instrument,
            Telescope = first.Telescope,
            FocalLengthMm = first.FocalLengthMm,
            Binning = first.Binning,
            Gain = first.Gain,
            ExposureSeconds = first.ExposureSeconds,
            Width = first.Width,
            Height = first.Height,
            Started = group.Started,
            Ended = group.Ended,
            FrameCount = group.Frames.Count,
            GroupingSource = group.GroupingSource,
        };

        var frames = group.Frames.Select(f => new AstroSessionFrame
        {
            SessionId = sessionId,
            RelativePath = f.RelativePath,
            FrameType = f.FrameType.Type,
            FrameTypeEvidence = f.FrameType.Evidence,
            FrameTypeMatchedValue = f.FrameType.MatchedValue,
            Inclusion = AstroSessionInclusion.Automatic,
            Observed = f.Observed,
        }).ToList();

        return (session, frames);
    }

    /// <summary>
    /// A name a person might recognise, built from what the file said rather than invented.
    /// </summary>
    private static string BuildDisplayName(AstroFrameGroup group)
    {
        var first = group.Frames[0];
        var parts = new List<string>(5);

        if (!string.IsNullOrWhiteSpace(first.Object))
        {
            parts.Add(first.Object);
        }

        parts.Add(group.FrameType.ToString());

        if (group.Started is { } started)
        {
            parts.Add(started.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        // Example: 12 frames of 300 s give "12x300s", and 2.5 s gives "12x2.5s". Without a
        // positive exposure the part becomes "12 frames".
        if (first.ExposureSeconds is { } exposure and > 0)
        {
            parts.Add(string.Create(CultureInfo.InvariantCulture, $"{group.Frames.Count}x{first.ExposureSeconds:0.##}s"));
        }
        else
        {
            parts.Add(string.Create(CultureInfo.InvariantCulture, $"{group.Frames.Count} frames"));
        }

        // A gain of 800 adds "ISO 800". A missing or non-positive gain adds nothing.
        if (first.Gain is { } gain and > 0)
        {
            parts.Add(string.Create(CultureInfo.InvariantCulture, $"ISO {first.Gain:0}"));
        }

        // Example, with an object and no start time: "M31 · Light · 12x300s · ISO 800". The frame
        // type is always present.
        return string.Join(" · ", parts);
    }

    private static string? FormatBinning(AstroFrameMetadata metadata)
    {
        // Both axes are needed. 2 and 2 give "2x2", and either one missing gives null.
        if (metadata.BinningX is not { } x || metadata.BinningY is not { } y)
        {
            return null;
        }

        return string.Create(CultureInfo.InvariantCulture, $"{x}x{y}");
    }

    private static string ResolveDatabase(string catalogFolderPath)
        => CatalogStoragePathResolver.ResolveDatabasePath(NormalizeFolder(catalogFolderPath), true);

    /// <summary>
    /// The absolute path of a catalogue folder.
    ///
    /// Callers may hand this service a folder in any form; normalising here, once, means every
    /// stored relative path is computed against the same root.
    /// </summary>
    private static string NormalizeFolder(string catalogFolderPath)
    {
        // A null or blank path throws ArgumentException, and a folder that does not exist throws
        // DirectoryNotFoundException.
        ArgumentException.ThrowIfNullOrWhiteSpace(catalogFolderPath);
        string folder = FolderPaths.Full(catalogFolderPath);
        if (!Directory.Exists(folder))
        {
            throw new DirectoryNotFoundException(folder);
        }

        return folder;
    }

    /// <summary>
    /// Walks the folder for frames, and reports a subfolder it could not open as a subfolder of its
    /// own rather than as a failure of the folder.
    ///
    /// The folders whose files it did list are what authorises forgetting a remembered frame that
    /// is no longer on disk.
    /// </summary>
    private sealed record Walk(List<string> Files, HashSet<string> ReadFolders, int SkippedFolders);

    private Walk EnumerateCandidates(string folder)
    {
        var files = new List<string>();
        // Matches the case-insensitive comparison ForgetMissingAsync uses on stored paths.
        var read = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pending = new Stack<string>();
        int skipped = 0;
        pending.Push(folder);
        while (pending.Count > 0)
        {
            string current = pending.Pop();

            try
            {
                foreach (string path in Directory.EnumerateFiles(current))
                {
                    if (MediaFileSupport.IsAstroFramePath(path))
                    {
                        files.Add(path);
                    }
                }

                // The folder is recorded as read only after its whole file listing succeeded. A
                // folder whose files could not be listed never enters this set, so its remembered
                // frames are not forgotten. The root is stored as the empty string.
                read.Add(Relative(folder, current));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                skipped++;
                _logger.LogDebug(ex, "[ASTRO-SESSION] The files in {Folder} could not be listed.", current);
            }

            // Subfolders are listed even when this folder's files could not be. A folder that
            // fails both listings adds two to the skipped count.
            try
            {
                foreach (string subfolder in Directory.EnumerateDirectories(current))
                {
                    pending.Push(subfolder);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                skipped++;
                _logger.LogDebug(ex, "[ASTRO-SESSION] The folders in {Folder} could not be listed.", current);
            }
        }

        if (skipped > 0)
        {
            _logger.LogInformation(
                "[ASTRO-SESSION] {Count} folder(s) under {Folder} could not be read and were skipped; {Found} frame(s) were found in the rest.",
                skipped, folder, files.Count);
        }

        // The stack walks depth-first in whatever order the file system lists entries. Sorting
        // fixes the frame order, and with it the progress indices and the order grouping sees,
        // across runs.
        files.Sort(StringComparer.OrdinalIgnoreCase);
        return new Walk(files, read, skipped);
    }

    /// <summary>
    /// Forgets what a scan of <paramref name="folder"/> knew about frames that are no longer there.
    ///
    /// Walking the folder tells only what is on disk; the catalogue also remembers measurements and
    /// registrations of frames that used to be there. Everything in a folder the walk did not read
    /// is kept, because nothing was learned about it.
    /// </summary>
    private async Task<int> ForgetMissingAsync(
        string database,
        Walk walk,
        string folder,
        CancellationToken ct)
    {
        var present = new HashSet<string>(
            walk.Files.Select(f => Relative(folder, f)), StringComparer.OrdinalIgnoreCase);

        // Both sets compare paths ignoring case. UnionWith keeps the comparer of the set it is
        // called on, so registration paths are matched the same way.
        var stored = new HashSet<string>(await _analyses.GetAllPathsAsync(database, ct).ConfigureAwait(false), StringComparer.OrdinalIgnoreCase);
        stored.UnionWith(await _registrations.GetAllPathsAsync(database, ct).ConfigureAwait(false));

        // A stored frame is forgotten only when it is absent from the walk and its own folder was
        // read. Example: "M31/a.fit" is stored, "M31" was listed and a.fit was not in it, so it is
        // forgotten. If "M31" could not be listed, or no longer exists and so was never read, the
        // frame is kept.
        var gone = stored
            .Where(path => !present.Contains(path) && walk.ReadFolders.Contains(FolderOf(path)))
            .ToList();
        if (gone.Count == 0)
        {
            return 0;
        }

        await _analyses.DeleteAsync(database, gone, ct).ConfigureAwait(false);
        await _registrations.DeleteFramesAsync(database, gone, ct).ConfigureAwait(false);
        _logger.LogInformation(
            "[ASTRO-SESSION] {Count} frame(s) the catalogue remembered are no longer on disk; their measurements and registrations were forgotten.",
            gone.Count);
        return gone.Count;
    }

    private static string Relative(string root, string path)
    {
        string relative = Path.GetRelativePath(root, path).Replace('\\', '/');
        // The root folder comes back as "." from GetRelativePath. Mapping it to the empty string
        // makes it equal to what FolderOf returns for a file at the top level, such as "a.fit".
        return relative == "." ? string.Empty : relative;
    }

    private static string FolderOf(string relativePath)
    {
        // The folder part of a stored relative path, e.g. "M31/L" for "M31/L/a.fit", or empty for
        // a top-level file.
        int slash = relativePath.LastIndexOf('/');
        return slash < 0 ? string.Empty : relativePath[..slash];
    }
}
