/*
 * Resolves image paths under the open catalog to file ids in its database, reads and edits their
 * release links, document assignments and overrides, and keeps a stored validation snapshot per
 * file. Each mutating entry point resolves the file first, writes through a repository, then calls
 * RecomputeAsync, which runs EvaluateAsync per distinct file and upserts one batch of snapshot
 * records per database. EvaluateAsync combines the file's links, assignments and override with the
 * release library's documents, people, groups and subjects and with the active profile's rules
 * into a status, a readiness code and reasons serialized as JSON. The bulk status lookup reads
 * stored snapshots, while the panel state and the submission summary evaluate afresh.
 */
using System.Text.Json;
using Dapper;
using SytaRio.Core.Enums;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using SytaRio.Data.Repositories;

namespace SytaRio.Services;

/// <summary>
/// Release state of single images in the open catalog: person and property links, assigned
/// release documents, per-image overrides, and the validation vector worked out from them
/// under the active validation profile. Every change recomputes and stores the file's
/// validation snapshot, which the grid badges and filters read.
/// </summary>
public sealed class ImageReleaseService : IImageReleaseService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options write the
    /// reasons, read them back in ToSnapshot and parse the profile rules.
    /// </summary>
    private static readonly JsonSerializerOptions ReasonJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly ICatalogService _catalogService;
    private readonly IReleaseLibraryService _releaseLibraryService;
    private readonly ImageReleaseRepository _imageReleaseRepository;
    private readonly ReleaseAssignmentRepository _assignmentRepository;
    private readonly ImageReleaseValidationRepository _validationRepository;
    private readonly ILocalizationService _localizationService;

    public ImageReleaseService(
        ICatalogService catalogService,
        IReleaseLibraryService releaseLibraryService,
        ImageReleaseRepository imageReleaseRepository,
        ReleaseAssignmentRepository assignmentRepository,
        ImageReleaseValidationRepository validationRepository,
        ILocalizationService localizationService)
    {
        _catalogService = catalogService;
        _releaseLibraryService = releaseLibraryService;
        _imageReleaseRepository = imageReleaseRepository;
        _assignmentRepository = assignmentRepository;
        _validationRepository = validationRepository;
        _localizationService = localizationService;
    }

    /// <summary>
    /// The path exactly as the caller passed it, the database that holds the file and its file id
    /// there.
    /// </summary>
    private sealed record FileRef(string FilePath, string DatabasePath, Guid FileId);

    public async Task<ImageReleasePanelState?> GetImageReleaseStateAsync(string filePath, CancellationToken ct = default)
    {
        // A blank path gives null rather than the pending state below.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        // ResolveAsync keys its result by the exact input string, so looking up the same string
        // finds the entry.
        FileRef? file = (await ResolveAsync([filePath], ct).ConfigureAwait(false)).GetValueOrDefault(filePath);
        if (file is null)
        {
            // A path outside the open catalog or not indexed yet gets a state with no file id; the
            // status text is localized but the summary is fixed English.
            return new ImageReleasePanelState
            {
                FilePath = filePath,
                HasIndexedCatalogEntry = false,
                StatusCode = "pending_index",
                StatusText = Text("pending_index"),
                SummaryText = "The image is not indexed in the open catalog yet.",
            };
        }

        // The panel evaluates afresh instead of reading the stored snapshot, then loads documents,
        // people and subjects again only to resolve display names.
        Evaluation evaluation = await EvaluateAsync(file, ct).ConfigureAwait(false);
        var documents = await LoadDocumentsAsync(evaluation.Assignments.Select(static a => a.ReleaseDocumentId), ct).ConfigureAwait(false);
        var people = (await _releaseLibraryService.GetPeopleAsync(ct).ConfigureAwait(false)).ToDictionary(static p => p.PersonId);
        var properties = (await _releaseLibraryService.GetPropertySubjectsAsync(ct).ConfigureAwait(false)).ToDictionary(static p => p.PropertySubjectId);

        // Names fall back to the id's text when the document, person or subject is not found; an
        // assignment whose document is gone shows status missing, and with no live override the
        // mode reads inherit.
        return new ImageReleasePanelState
        {
            FilePath = filePath,
            FileId = file.FileId,
            HasIndexedCatalogEntry = true,
            StatusCode = evaluation.Record.StatusCode,
            StatusText = evaluation.Record.StatusText,
            SummaryText = evaluation.Record.SummaryText,
            InfoText = evaluation.Record.InfoText,
            ValidationProfileCode = evaluation.Record.ValidationProfileCode,
            ValidationProfileName = evaluation.Record.ValidationProfileName,
            CommercialReadinessCode = evaluation.Record.CommercialReadinessCode,
            CommercialReadinessText = evaluation.Record.CommercialReadinessText,
            OverrideMode = evaluation.Override?.ExportModeOverride ?? "inherit",
            OverrideNotes = evaluation.Override?.Notes,
            ValidationReasons = evaluation.Reasons,
            AssignedReleaseDocuments = evaluation.Assignments.Select(a => new ImageAssignedReleaseView
            {
                ReleaseDocumentId = a.ReleaseDocumentId,
                DisplayName = documents.TryGetValue(a.ReleaseDocumentId, out var document) ? document.DisplayName : a.ReleaseDocumentId.ToString(),
                CoverageScopeType = a.CoverageScopeType,
                CoverageScopeSummary = string.IsNullOrWhiteSpace(a.ScopeKey) ? a.CoverageScopeType : $"{a.CoverageScopeType}: {a.ScopeKey}",
                DocumentStatus = document is null ? "missing" : document.DocumentStatus.ToString().ToLowerInvariant(),
            }).ToList(),
            LinkedPeople = evaluation.PersonLinks.Select(link => new ImageReleasePersonLinkView
            {
                ImagePersonLinkId = link.ImagePersonLinkId,
                PersonId = link.PersonId,
                DisplayName = people.TryGetValue(link.PersonId, out var person) ? person.DisplayName : link.PersonId.ToString(),
                LinkRole = link.LinkRole,
                IdentifiabilityStatus = link.IdentifiabilityStatus,
                LinkState = link.LinkState,
            }).ToList(),
            LinkedPropertySubjects = evaluation.PropertyLinks.Select(link => new ImageReleasePropertyLinkView
            {
                ImagePropertyLinkId = link.ImagePropertyLinkId,
                PropertySubjectId = link.PropertySubjectId,
                DisplayName = properties.TryGetValue(link.PropertySubjectId, out var property) ? property.DisplayName : link.PropertySubjectId.ToString(),
                PropertyRole = link.PropertyRole,
                VisibilityStatus = link.VisibilityStatus,
                LinkState = link.LinkState,
            }).ToList(),
        };
    }

    public async Task<IReadOnlyDictionary<string, ImageReleaseStatusSnapshot>> GetImageReleaseStatusesAsync(
        IReadOnlyList<string> filePaths,
        CancellationToken ct = default)
    {
        // Keys are the input path strings compared ordinally, matching the keys ResolveAsync
        // produces.
        var result = new Dictionary<string, ImageReleaseStatusSnapshot>(StringComparer.Ordinal);
        var files = await ResolveAsync(filePaths, ct).ConfigureAwait(false);
        // Files are grouped by database so each gets one snapshot query; ResolveAsync gives every
        // entry the open catalog's database path.
        foreach (var group in files.Values.GroupBy(static f => f.DatabasePath))
        {
            var snapshots = (await _validationRepository.GetSnapshotsAsync(group.Key, group.Select(static f => f.FileId).Distinct().ToList(), ct).ConfigureAwait(false))
                .ToDictionary(static s => s.FileId);
            foreach (FileRef file in group)
            {
                // A resolved file with no stored snapshot, for example one never recomputed, is
                // left out of the result.
                if (snapshots.TryGetValue(file.FileId, out var record))
                {
                    result[file.FilePath] = ToSnapshot(file.FilePath, record);
                }
            }
        }

        return result;
    }

    public async Task AttachPersonAsync(string filePath, Guid personId, CancellationToken ct = default)
    {
        // RequireAsync throws for a path not indexed in the open catalog, so nothing is written
        // and no recompute runs.
        FileRef file = await RequireAsync(filePath, ct).ConfigureAwait(false);
        DateTime now = DateTime.UtcNow;
        // A fresh link id and timestamps are passed on each call; the role, identifiability and
        // link state are left unset here.
        await _imageReleaseRepository.UpsertPersonLinkAsync(file.DatabasePath, new ImageReleasePersonLinkRecord
        {
            ImagePersonLinkId = Guid.NewGuid(),
            FileId = file.FileId,
            PersonId = personId,
            CreatedUtc = now,
            UpdatedUtc = now,
        }, ct).ConfigureAwait(false);
        // The snapshot is recomputed right after the change, so badges and filters reading it see
        // the new link.
        await RecomputeAsync([file], ct).ConfigureAwait(false);
    }

    public async Task DetachPersonAsync(string filePath, Guid personId, CancellationToken ct = default)
    {
        FileRef file = await RequireAsync(filePath, ct).ConfigureAwait(false);
        // The link is soft-deleted for this file and person, then the snapshot is recomputed
        // without it.
        await _imageReleaseRepository.SoftDeletePersonLinkAsync(file.DatabasePath, file.FileId, personId, ct).ConfigureAwait(false);
        await RecomputeAsync([file], ct).ConfigureAwait(false);
    }

    public async Task AttachPropertySubjectAsync(string filePath, Guid propertySubjectId, CancellationToken ct = default)
    {
        FileRef file = await RequireAsync(filePath, ct).ConfigureAwait(false);
        DateTime now = DateTime.UtcNow;
        await _imageReleaseRepository.UpsertPropertyLinkAsync(file.DatabasePath, new ImageReleasePropertyLinkRecord
        {
            ImagePropertyLinkId = Guid.NewGuid(),
            FileId = file.FileId,
            PropertySubjectId = propertySubjectId,
            CreatedUtc = now,
            UpdatedUtc = now,
        }, ct).ConfigureAwait(false);
        await RecomputeAsync([file], ct).ConfigureAwait(false);
    }

    public async Task DetachPropertySubjectAsync(string filePath, Guid propertySubjectId, CancellationToken ct = default)
    {
        FileRef file = await RequireAsync(filePath, ct).ConfigureAwait(false);
        await _imageReleaseRepository.SoftDeletePropertyLinkAsync(file.DatabasePath, file.FileId, propertySubjectId, ct).ConfigureAwait(false);
        await RecomputeAsync([file], ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A single image is attached with scope type image and no notes, key or JSON; the selection
    /// variant does the same for many paths.
    /// </summary>
    public Task AttachReleaseToImageAsync(string filePath, Guid releaseDocumentId, CancellationToken ct = default)
        => AttachAsync([filePath], releaseDocumentId, "image", null, null, null, ct);

    public Task AttachReleaseToPathsAsync(
        IReadOnlyList<string> filePaths,
        Guid releaseDocumentId,
        string coverageScopeType,
        string? scopeNotes = null,
        string? scopeKey = null,
        string? scopeJson = null,
        CancellationToken ct = default)
    {
        // Only the explicit-scope entry validates its scope type; the other two always pass the
        // literal image.
        ArgumentException.ThrowIfNullOrWhiteSpace(coverageScopeType);
        return AttachAsync(filePaths, releaseDocumentId, coverageScopeType, scopeNotes, scopeKey, scopeJson, ct);
    }

    public Task AttachReleaseToSelectionAsync(IReadOnlyList<string> filePaths, Guid releaseDocumentId, CancellationToken ct = default)
        => AttachAsync(filePaths, releaseDocumentId, "image", null, null, null, ct);

    private async Task AttachAsync(
        IReadOnlyList<string> filePaths,
        Guid releaseDocumentId,
        string coverageScopeType,
        string? notes,
        string? scopeKey,
        string? scopeJson,
        CancellationToken ct)
    {
        // Paths that do not resolve are dropped silently; the call throws only when none of them
        // resolves.
        var files = await ResolveAsync(filePaths, ct).ConfigureAwait(false);
        if (files.Count == 0)
        {
            throw new InvalidOperationException("None of the selected images is indexed in the open catalog.");
        }

        foreach (var group in files.Values.GroupBy(static f => f.DatabasePath))
        {
            // File ids are made distinct per database, so two paths resolving to one file attach
            // it once.
            await _assignmentRepository.AttachReleaseToFilesAsync(
                group.Key,
                releaseDocumentId,
                group.Select(static f => f.FileId).Distinct().ToList(),
                coverageScopeType,
                notes,
                scopeKey,
                scopeJson,
                ct).ConfigureAwait(false);
        }

        // Every resolved file is recomputed after all attachments are written.
        await RecomputeAsync(files.Values.ToList(), ct).ConfigureAwait(false);
    }

    public async Task DetachReleaseFromImageAsync(string filePath, Guid releaseDocumentId, CancellationToken ct = default)
    {
        FileRef file = await RequireAsync(filePath, ct).ConfigureAwait(false);
        await _assignmentRepository.DetachReleaseFromFileAsync(file.DatabasePath, file.FileId, releaseDocumentId, ct).ConfigureAwait(false);
        await RecomputeAsync([file], ct).ConfigureAwait(false);
    }

    public async Task SetOverrideAsync(string filePath, string overrideMode, string? notes = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(overrideMode);
        // The mode is trimmed and lower-cased first, so " Inherit " clears the override instead of
        // being stored.
        string mode = overrideMode.Trim().ToLowerInvariant();
        if (mode == "inherit")
        {
            await ClearOverrideAsync(filePath, ct).ConfigureAwait(false);
            return;
        }

        // Any other mode is stored as given, but EvaluateAsync treats only no_release_needed and
        // editorial_only as overrides; other values fall through to the normal checks.
        FileRef file = await RequireAsync(filePath, ct).ConfigureAwait(false);
        DateTime now = DateTime.UtcNow;
        // The existing record supplies the id and creation time, so repeated calls keep one
        // override identity per file.
        ImageReleaseOverrideRecord? existing = await _imageReleaseRepository.GetOverrideAsync(file.DatabasePath, file.FileId, ct).ConfigureAwait(false);
        // Blank notes are stored as null, other notes trimmed; ResolvedUtc and UpdatedUtc share
        // the same now.
        await _imageReleaseRepository.UpsertOverrideAsync(file.DatabasePath, new ImageReleaseOverrideRecord
        {
            ImageReleaseOverrideId = existing?.ImageReleaseOverrideId ?? Guid.NewGuid(),
            FileId = file.FileId,
            ExportModeOverride = mode,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            ResolvedUtc = now,
            CreatedUtc = existing?.CreatedUtc ?? now,
            UpdatedUtc = now,
        }, ct).ConfigureAwait(false);
        await RecomputeAsync([file], ct).ConfigureAwait(false);
    }

    public async Task ClearOverrideAsync(string filePath, CancellationToken ct = default)
    {
        FileRef file = await RequireAsync(filePath, ct).ConfigureAwait(false);
        // The override is soft-deleted; EvaluateAsync ignores a deleted override, so the file
        // returns to the normal checks.
        await _imageReleaseRepository.SoftDeleteOverrideAsync(file.DatabasePath, file.FileId, ct).ConfigureAwait(false);
        await RecomputeAsync([file], ct).ConfigureAwait(false);
    }

    public async Task<ReleaseSubmissionSummary?> GetReleaseSubmissionSummaryAsync(IReadOnlyList<string> filePaths, CancellationToken ct = default)
    {
        // Paths that do not resolve are left out of every count, and with none resolved the
        // summary is null.
        var files = await ResolveAsync(filePaths, ct).ConfigureAwait(false);
        if (files.Count == 0)
        {
            return null;
        }

        // The profile here only labels the summary; EvaluateAsync loads it again for each file.
        ReleaseValidationProfileRecord profile = await GetProfileAsync(ct).ConfigureAwait(false);
        var summary = new ReleaseSubmissionSummary
        {
            ValidationProfileCode = profile.ProfileCode,
            ValidationProfileName = profile.DisplayName,
            TotalImages = files.Count,
        };
        // Issues are counted by exact severity, code and message; messages carry subject names, so
        // the same code for two people counts as two issues.
        var issues = new Dictionary<(string Severity, string Code, string Message), int>();
        foreach (FileRef file in files.Values)
        {
            Evaluation evaluation = await EvaluateAsync(file, ct).ConfigureAwait(false);
            // Any readiness other than commercial_ready and editorial_only, which EvaluateAsync
            // gives as not_ready, counts as blocked.
            switch (evaluation.Record.CommercialReadinessCode)
            {
                case "commercial_ready": summary.CommercialReadyCount++; break;
                case "editorial_only": summary.EditorialOnlyCount++; break;
                default: summary.BlockedCount++; break;
            }

            foreach (ImageReleaseValidationReason reason in evaluation.Reasons)
            {
                // Only blocker and warning feed the counters, but info reasons such as
                // manual_override still enter the issue table.
                if (reason.Severity == "blocker") summary.BlockerCount++;
                else if (reason.Severity == "warning") summary.WarningCount++;
                var key = (reason.Severity, reason.Code, reason.Message);
                issues[key] = issues.GetValueOrDefault(key) + 1;
            }
        }

        // Blockers and errors come first, then warnings, then the rest, most frequent first within
        // each rank; a warning seen 40 times still follows a blocker seen once. Only ten are kept.
        summary.TopIssues = issues
            .OrderBy(static pair => SeverityRank(pair.Key.Severity))
            .ThenByDescending(static pair => pair.Value)
            .Take(10)
            .Select(static pair => new ReleaseSubmissionIssueSummary
            {
                Severity = pair.Key.Severity,
                Code = pair.Key.Code,
                Message = pair.Key.Message,
                Count = pair.Value,
            })
            .ToList();
        return summary;
    }

    public async Task<int> RecomputeValidationForCatalogAsync(string folderPath, string databasePath, CancellationToken ct = default)
    {
        // Only the database path is checked; folderPath becomes the file path of every FileRef,
        // and the recompute reads just database path and file id.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        List<Guid> fileIds;
        // The given database is read directly, independent of which catalog the catalog service
        // has open.
        await using (var connection = await SqliteWriteCoordinator.OpenConfiguredConnectionAsync(databasePath, ct).ConfigureAwait(false))
        {
            // Ids that do not parse as a Guid become Guid.Empty and are dropped, so the returned
            // count covers only parseable rows.
            fileIds = (await connection.QueryAsync<string>(new CommandDefinition("SELECT file_id FROM files", cancellationToken: ct)).ConfigureAwait(false))
                .Select(static id => Guid.TryParse(id, out Guid parsed) ? parsed : Guid.Empty)
                .Where(static id => id != Guid.Empty)
                .ToList();
        }

        var files = fileIds.Select(id => new FileRef(folderPath, databasePath, id)).ToList();
        await RecomputeAsync(files, ct).ConfigureAwait(false);
        return files.Count;
    }

    /// <summary>
    /// One upsert per database with one record per distinct file id; files are evaluated one after
    /// another.
    /// </summary>
    private async Task RecomputeAsync(IReadOnlyList<FileRef> files, CancellationToken ct)
    {
        foreach (var group in files.GroupBy(static f => f.DatabasePath))
        {
            var records = new List<ImageReleaseValidationRecord>();
            foreach (FileRef file in group.DistinctBy(static f => f.FileId))
            {
                records.Add((await EvaluateAsync(file, ct).ConfigureAwait(false)).Record);
            }

            await _validationRepository.UpsertSnapshotsAsync(group.Key, records, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Carries the snapshot record together with the inputs it came from, so the panel can show
    /// assignments and links without reading them again.
    /// </summary>
    private sealed record Evaluation(
        ImageReleaseValidationRecord Record,
        IReadOnlyList<ImageReleaseValidationReason> Reasons,
        IReadOnlyList<ReleaseAssignmentRecord> Assignments,
        IReadOnlyList<ImageReleasePersonLinkRecord> PersonLinks,
        IReadOnlyList<ImageReleasePropertyLinkRecord> PropertyLinks,
        ImageReleaseOverrideRecord? Override);

    /// <summary>
    /// Works out the release status of one file. An explicit override wins. Otherwise every
    /// identifiable person and visible property that needs a release must be covered by an
    /// active, unexpired document assigned to the file; links not yet confirmed and minors
    /// without a guardian need review. The profile's rules supply the status for each case.
    /// </summary>
    private async Task<Evaluation> EvaluateAsync(FileRef file, CancellationToken ct)
    {
        // Profile and rules are loaded for each file; a missing profile gives a default record,
        // and empty or malformed rules JSON gives default rules.
        ReleaseValidationProfileRecord profile = await GetProfileAsync(ct).ConfigureAwait(false);
        ReleaseValidationProfileRules rules = ParseRules(profile.RulesJson);
        var personLinks = await _imageReleaseRepository.GetPersonLinksAsync(file.DatabasePath, file.FileId, ct).ConfigureAwait(false);
        var propertyLinks = await _imageReleaseRepository.GetPropertyLinksAsync(file.DatabasePath, file.FileId, ct).ConfigureAwait(false);
        var overrideRecord = await _imageReleaseRepository.GetOverrideAsync(file.DatabasePath, file.FileId, ct).ConfigureAwait(false);
        // Deleted assignments and those with coverage status revoked, in any case, are dropped
        // first, so they give no reasons and do not count in the summary.
        var assignments = (await _assignmentRepository.GetAssignmentsForFileAsync(file.DatabasePath, file.FileId, ct).ConfigureAwait(false))
            .Where(static a => !a.IsDeleted && !string.Equals(a.CoverageStatus, "revoked", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var reasons = new List<ImageReleaseValidationReason>();
        string status;

        // A soft-deleted override counts as none.
        string? overrideMode = overrideRecord is { IsDeleted: false } ? overrideRecord.ExportModeOverride : null;
        // Only these two modes short-circuit; with either one no document, link or guardian check
        // runs and the only reason is manual_override.
        if (overrideMode is "no_release_needed" or "editorial_only")
        {
            status = overrideMode;
            reasons.Add(new ImageReleaseValidationReason
            {
                Code = "manual_override",
                Severity = "info",
                Message = overrideMode == "editorial_only" ? "Marked editorial only by hand." : "Marked as needing no release by hand.",
                Hint = overrideRecord!.Notes,
            });
        }
        else
        {
            DateTime now = DateTime.UtcNow;
            var documents = await LoadDocumentsAsync(assignments.Select(static a => a.ReleaseDocumentId), ct).ConfigureAwait(false);
            var activeDocuments = new List<ReleaseDocumentRecord>();
            // Each document is tested in order: missing or deleted, expired, revoked, usable; a
            // revoked document past its end date reports document_expired. Active and Superseded
            // are both usable, and any other status is a warning.
            foreach (ReleaseAssignmentRecord assignment in assignments)
            {
                if (!documents.TryGetValue(assignment.ReleaseDocumentId, out var document) || document.IsDeleted)
                {
                    reasons.Add(Reason("document_missing", "blocker", "An assigned release document no longer exists.", releaseDocumentId: assignment.ReleaseDocumentId));
                }
                else if (document.EffectiveToUtc is { } end && end < now)
                {
                    reasons.Add(Reason("document_expired", "blocker", $"Release '{document.DisplayName}' has expired.", releaseDocumentId: document.ReleaseDocumentId));
                }
                else if (document.DocumentStatus is ReleaseDocumentStatus.Revoked)
                {
                    reasons.Add(Reason("document_revoked", "blocker", $"Release '{document.DisplayName}' was revoked.", releaseDocumentId: document.ReleaseDocumentId));
                }
                else if (document.DocumentStatus is ReleaseDocumentStatus.Active or ReleaseDocumentStatus.Superseded)
                {
                    activeDocuments.Add(document);
                }
                else
                {
                    reasons.Add(Reason("document_incomplete", "warning", $"Release '{document.DisplayName}' is not active ({document.DocumentStatus}).", releaseDocumentId: document.ReleaseDocumentId));
                }
            }

            // Coverage is the union, over usable documents, of directly named people, members of
            // named groups and named property subjects; anyBinding records whether any usable
            // document names at least one.
            var coveredPeople = new HashSet<Guid>();
            var coveredProperties = new HashSet<Guid>();
            bool anyBinding = false;
            foreach (ReleaseDocumentRecord document in activeDocuments)
            {
                foreach (var person in await _releaseLibraryService.GetDocumentPeopleAsync(document.ReleaseDocumentId, ct).ConfigureAwait(false))
                {
                    coveredPeople.Add(person.PersonId);
                    anyBinding = true;
                }

                foreach (var group in await _releaseLibraryService.GetDocumentGroupsAsync(document.ReleaseDocumentId, ct).ConfigureAwait(false))
                {
                    foreach (var member in await _releaseLibraryService.GetGroupMembersAsync(group.GroupId, ct).ConfigureAwait(false))
                    {
                        coveredPeople.Add(member.PersonId);
                        anyBinding = true;
                    }
                }

                foreach (var property in await _releaseLibraryService.GetDocumentPropertySubjectsAsync(document.ReleaseDocumentId, ct).ConfigureAwait(false))
                {
                    coveredProperties.Add(property.PropertySubjectId);
                    anyBinding = true;
                }
            }

            var people = (await _releaseLibraryService.GetPeopleAsync(ct).ConfigureAwait(false)).ToDictionary(static p => p.PersonId);
            var properties = (await _releaseLibraryService.GetPropertySubjectsAsync(ct).ConfigureAwait(false)).ToDictionary(static p => p.PropertySubjectId);
            bool unresolved = false, missing = false, guardianMissing = false, anyRequired = false;
            // When usable documents exist but none names any subject and the profile does not
            // demand explicit bindings, those documents cover every required person and property.
            bool documentsCoverUnbound = activeDocuments.Count > 0 && !anyBinding && !rules.RequireExplicitSubjectBindings;

            foreach (ImageReleasePersonLinkRecord link in personLinks)
            {
                string name = people.TryGetValue(link.PersonId, out var person) ? person.DisplayName : link.PersonId.ToString();
                // A link in any state other than confirmed, ignoring case, gives a warning and
                // skips the need and coverage checks.
                if (!string.Equals(link.LinkState, "confirmed", StringComparison.OrdinalIgnoreCase))
                {
                    unresolved = true;
                    reasons.Add(Reason("person_link_unconfirmed", "warning", $"The link to {name} is not confirmed.", "person", name));
                    continue;
                }

                // An explicit per-link need wins; otherwise a person needs a release unless marked
                // not_identifiable, so an empty or unknown identifiability still requires one.
                bool required = link.ReleaseNeedOverride switch
                {
                    "not_required" => false,
                    "required" => true,
                    _ => !string.Equals(link.IdentifiabilityStatus, "not_identifiable", StringComparison.OrdinalIgnoreCase),
                };
                if (!required)
                {
                    continue;
                }

                anyRequired = true;
                // A covered person is one named by a usable document or covered through unbound
                // documents; only a covered minor is checked for guardians, so an uncovered minor
                // reports just the missing release.
                if (!coveredPeople.Contains(link.PersonId) && !documentsCoverUnbound)
                {
                    missing = true;
                    reasons.Add(Reason("person_release_missing", "blocker", $"No active model release covers {name}.", "person", name, hint: "Attach a model release that names this person."));
                }
                else if (person is not null && string.Equals(person.AgeCategory, "minor", StringComparison.OrdinalIgnoreCase)
                    && (await _releaseLibraryService.GetGuardiansAsync(person.PersonId, ct).ConfigureAwait(false)).Count == 0)
                {
                    guardianMissing = true;
                    reasons.Add(Reason("guardian_missing", "warning", $"{name} is a minor with no guardian on record.", "person", name));
                }
            }

            foreach (ImageReleasePropertyLinkRecord link in propertyLinks)
            {
                string name = properties.TryGetValue(link.PropertySubjectId, out var property) ? property.DisplayName : link.PropertySubjectId.ToString();
                if (!string.Equals(link.LinkState, "confirmed", StringComparison.OrdinalIgnoreCase))
                {
                    unresolved = true;
                    reasons.Add(Reason("property_link_unconfirmed", "warning", $"The link to {name} is not confirmed.", "property", name));
                    continue;
                }

                // Otherwise a property needs a release unless the link says not_visible or the
                // subject's default is not_required; a subject missing from the library has no
                // default, so visibility alone decides.
                bool required = link.ReleaseNeedOverride switch
                {
                    "not_required" => false,
                    "required" => true,
                    _ => !string.Equals(link.VisibilityStatus, "not_visible", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(property?.DefaultReleaseRequirement, "not_required", StringComparison.OrdinalIgnoreCase),
                };
                if (!required)
                {
                    continue;
                }

                anyRequired = true;
                if (!coveredProperties.Contains(link.PropertySubjectId) && !documentsCoverUnbound)
                {
                    missing = true;
                    reasons.Add(Reason("property_release_missing", "blocker", $"No active property release covers {name}.", "property", name, hint: "Attach a property release for this subject."));
                }
            }

            // Precedence: missing coverage, unconfirmed links, missing guardian, document
            // blockers, usable documents, then the rest; an expired document plus an uncovered
            // person yields the missing-coverage status, not expired.
            if (missing)
            {
                // With editorial fallback allowed, missing coverage becomes editorial_only and
                // therefore editorial readiness instead of not_ready.
                status = rules.AllowEditorialFallback ? "editorial_only" : rules.MissingCoverageStatus;
            }
            else if (unresolved)
            {
                status = rules.UnresolvedLinksStatus;
            }
            else if (guardianMissing)
            {
                status = rules.GuardianMissingStatus;
            }
            else if (reasons.Any(static r => r.Severity == "blocker"))
            {
                // Reached with document blockers but no missing, unresolved or guardian case; any
                // expired document picks expired over invalid.
                status = reasons.Any(static r => r.Code == "document_expired") ? "expired" : "invalid";
            }
            else if (activeDocuments.Count > 0)
            {
                // Usable documents that name subjects give attached; documents naming none give
                // the status the profile sets for that case.
                status = anyBinding ? "attached" : rules.AssignedWithoutSubjectBindingsStatus;
            }
            else
            {
                status = anyRequired ? rules.MissingCoverageStatus : "no_links";
            }
        }

        // Readiness depends only on the status code, so any profile-supplied status other than
        // attached, no_release_needed or editorial_only maps to not_ready.
        string readiness = status switch
        {
            "attached" or "no_release_needed" => "commercial_ready",
            "editorial_only" => "editorial_only",
            _ => "not_ready",
        };
        DateTime computed = DateTime.UtcNow;
        // InfoText is the first blocker's message, else the first reason's, else empty; the
        // summary counts all links, unconfirmed ones included, and the kept assignments.
        var record = new ImageReleaseValidationRecord
        {
            ValidationId = Guid.NewGuid(),
            FileId = file.FileId,
            StatusCode = status,
            StatusText = Text(status),
            SummaryText = BuildSummary(personLinks.Count, propertyLinks.Count, assignments.Count),
            InfoText = reasons.FirstOrDefault(static r => r.Severity == "blocker")?.Message ?? reasons.FirstOrDefault()?.Message ?? string.Empty,
            ValidationProfileCode = profile.ProfileCode,
            ValidationProfileName = profile.DisplayName,
            CommercialReadinessCode = readiness,
            CommercialReadinessText = Text(readiness),
            ReasonsJson = JsonSerializer.Serialize(reasons, ReasonJsonOptions),
            ComputedUtc = computed,
            UpdatedUtc = computed,
        };
        // The override is handed back only when it is live, matching the test that decided the
        // status.
        return new Evaluation(record, reasons, assignments, personLinks, propertyLinks, overrideRecord is { IsDeleted: false } ? overrideRecord : null);
    }

    /// <summary>
    /// For example 1, 2 and 0 give "1 linked person, 2 property subjects, 0 assigned releases."
    /// </summary>
    private static string BuildSummary(int people, int properties, int documents)
        => $"{people} linked {(people == 1 ? "person" : "people")}, {properties} property {(properties == 1 ? "subject" : "subjects")}, {documents} assigned {(documents == 1 ? "release" : "releases")}.";

    private static ImageReleaseValidationReason Reason(
        string code,
        string severity,
        string message,
        string? subjectKind = null,
        string? subjectName = null,
        Guid? releaseDocumentId = null,
        string? hint = null)
        => new()
        {
            Code = code,
            Severity = severity,
            Message = message,
            Hint = hint,
            SubjectKind = subjectKind,
            SubjectDisplayName = subjectName,
            ReleaseDocumentId = releaseDocumentId,
        };

    /// <summary>
    /// Unknown severities, info included, rank last; blocker and error share the first rank.
    /// </summary>
    private static int SeverityRank(string severity) => severity switch
    {
        "blocker" or "error" => 0,
        "warning" => 1,
        _ => 2,
    };

    /// <summary>The status text in the UI language; the English text stands where no translation exists.</summary>
    private string Text(string code)
    {
        string key = "ImageRelease_Status_" + code;
        string translated = _localizationService.GetString(key);
        // A translation is used only when it is non-blank and differs from the key, which rules
        // out a lookup that echoes the key back.
        if (!string.IsNullOrWhiteSpace(translated) && !string.Equals(translated, key, StringComparison.Ordinal))
        {
            return translated;
        }

        // An unknown code returns the code itself, so a profile status with no entry here shows
        // verbatim.
        return code switch
        {
            "no_links" => "No release decision",
            "no_release_needed" => "No release needed",
            "attached" => "Release attached",
            "editorial_only" => "Editorial only",
            "review_needed" => "Review needed",
            "required_missing" => "Release missing",
            "invalid" => "Release invalid",
            "expired" => "Release expired",
            "incomplete" => "Release incomplete",
            "pending_index" => "Not indexed yet",
            "commercial_ready" => "Commercial ready",
            "not_ready" => "Not ready",
            _ => code,
        };
    }

    private static ReleaseValidationProfileRules ParseRules(string? json)
    {
        try
        {
            // Blank JSON is parsed as an empty object and JSON null falls back to defaults, as
            // does malformed JSON, so evaluation never fails on the rules.
            return JsonSerializer.Deserialize<ReleaseValidationProfileRules>(string.IsNullOrWhiteSpace(json) ? "{}" : json, ReasonJsonOptions)
                ?? new ReleaseValidationProfileRules();
        }
        catch (JsonException)
        {
            return new ReleaseValidationProfileRules();
        }
    }

    /// <summary>
    /// No active profile falls back to a new record, so evaluation always has a profile to read.
    /// </summary>
    private async Task<ReleaseValidationProfileRecord> GetProfileAsync(CancellationToken ct)
        => await _releaseLibraryService.GetActiveValidationProfileAsync(ct).ConfigureAwait(false) ?? new ReleaseValidationProfileRecord();

    private async Task<Dictionary<Guid, ReleaseDocumentRecord>> LoadDocumentsAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        var result = new Dictionary<Guid, ReleaseDocumentRecord>();
        // Each distinct id is fetched once; ids with no document are left out, which callers read
        // as missing.
        foreach (Guid id in ids.Distinct())
        {
            if (await _releaseLibraryService.GetReleaseDocumentAsync(id, ct).ConfigureAwait(false) is { } document)
            {
                result[id] = document;
            }
        }

        return result;
    }

    private static ImageReleaseStatusSnapshot ToSnapshot(string filePath, ImageReleaseValidationRecord record)
    {
        IReadOnlyList<ImageReleaseValidationReason> reasons;
        try
        {
            // JSON null or unreadable reason JSON gives an empty list instead of failing the whole
            // status lookup.
            reasons = JsonSerializer.Deserialize<List<ImageReleaseValidationReason>>(record.ReasonsJson, ReasonJsonOptions) ?? [];
        }
        catch (JsonException)
        {
            reasons = [];
        }

        return new ImageReleaseStatusSnapshot
        {
            FilePath = filePath,
            StatusCode = record.StatusCode,
            StatusText = record.StatusText,
            SummaryText = record.SummaryText,
            InfoText = record.InfoText,
            ValidationProfileCode = record.ValidationProfileCode,
            ValidationProfileName = record.ValidationProfileName,
            CommercialReadinessCode = record.CommercialReadinessCode,
            CommercialReadinessText = record.CommercialReadinessText,
            Reasons = reasons,
            ComputedUtc = record.ComputedUtc,
        };
    }

    private async Task<FileRef> RequireAsync(string filePath, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // The message names only the file name, not the full path.
        return (await ResolveAsync([filePath], ct).ConfigureAwait(false)).GetValueOrDefault(filePath)
            ?? throw new InvalidOperationException($"'{Path.GetFileName(filePath)}' is not indexed in the open catalog.");
    }

    /// <summary>
    /// Maps paths under the open catalog's folder to that catalog's database and file ids. Paths
    /// outside it, or not indexed yet, have no entry.
    /// </summary>
    private async Task<Dictionary<string, FileRef>> ResolveAsync(IReadOnlyList<string> filePaths, CancellationToken ct)
    {
        var result = new Dictionary<string, FileRef>(StringComparer.Ordinal);
        // Paths are resolved against whatever catalog is open at call time; with none open,
        // nothing resolves.
        CatalogState current = _catalogService.Current;
        if (string.IsNullOrWhiteSpace(current.FolderPath) || string.IsNullOrWhiteSpace(current.DatabasePath) || filePaths.Count == 0)
        {
            return result;
        }

        string root = FolderPaths.Normalize(current.FolderPath);
        var relativeByPath = new Dictionary<string, string>(StringComparer.Ordinal);
        // Blank paths are dropped and duplicates removed ordinally before mapping.
        foreach (string path in filePaths.Where(static p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.Ordinal))
        {
            // The path is made absolute and taken relative to the root with forward slashes; root
            // C:\Photos and C:\Photos\2020\a.jpg give 2020/a.jpg. The root itself, parent-relative
            // results and results still rooted, such as another drive, are skipped.
            string relative = Path.GetRelativePath(root, Path.GetFullPath(path)).Replace('\\', '/');
            if (relative.Length > 0 && relative != "." && !relative.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(relative))
            {
                relativeByPath[path] = relative;
            }
        }

        if (relativeByPath.Count == 0)
        {
            return result;
        }

        // One lookup covers all distinct relative paths; a path the catalog does not know gets no
        // id and no entry.
        var ids = await _catalogService.ResolveFileIdsByRelativePathsAsync(relativeByPath.Values.Distinct().ToList(), ct).ConfigureAwait(false);
        foreach (var (path, relative) in relativeByPath)
        {
            if (ids.TryGetValue(relative, out Guid fileId))
            {
                result[path] = new FileRef(path, current.DatabasePath, fileId);
            }
        }

        return result;
    }
}
