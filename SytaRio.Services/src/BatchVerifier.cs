using SytaRio.Core.Models;
using SytaRio.Data.Connection;
using Microsoft.Data.Sqlite;
using Dapper;
using Serilog;
using System.Security.Cryptography;
using SytaRio.Data;

namespace SytaRio.Services;

/// <summary>
/// Whether the world still agrees with what the journal says a batch did.
///
/// The check is additive. It never writes to the operation rows, the catalog, the
/// folder or the sidecars. A file that cannot be read, a table this catalog does not
/// have or a format whose metadata is not read back lands in
/// <see cref="BatchVerificationReport.Unproven"/> as what could not be reported on,
/// rather than as an error, and the rest of the batch is still checked.
/// </summary>
internal sealed class BatchVerifier
{
    // The kinds that remove a file rather than write one. Everything else is treated
    // as an edit of some kind.
    private static readonly HashSet<string> RemovalKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        "Delete",
        "FolderDelete",
    };

    // The tables that point at the catalog's file row without a foreign key on the
    // link, so a removed file row can leave orphans behind in them.
    private static readonly string[] UnlinkedReleaseTables =
    [
        "release_image_person_links",
        "release_image_property_links",
        "image_release_overrides",
        "release_assignment_images",
        "image_release_validation",
    ];

    // Items with a catalog identity that neither removed nor relocated a file are
    // expected to leave their release and stock relations as they were.
    internal static bool ExpectsRelationsUnchanged(OperationItemRecord item) =>
        item.FileId != null
        && !RemovalKinds.Contains(item.ChangeKind)
        && !FileTransferOperationPlan.IsRelocation(item.ChangeKind);

    private readonly string _catalogRoot;

    public BatchVerifier(string catalogRoot)
    {
        _catalogRoot = catalogRoot;
    }

    /// <summary>
    /// Checks every item the batch reports as applied against the filesystem, the
    /// catalog, the sidecars and its own file-version records.
    /// </summary>
    /// <param name="items">The operation's items, from the journal.</param>
    /// <param name="snapshots">Every file version the operation recorded.</param>
    /// <param name="relationsAtBegin">
    /// What the release and stock relations said <em>before</em> the batch began.
    /// Null means nothing was recorded when it started, and the check says so rather
    /// than claiming the rows are unchanged: it has no baseline to compare against.
    /// </param>
    public async Task<BatchVerificationReport> VerifyAsync(
        IReadOnlyList<OperationItemRecord> items,
        IReadOnlyList<OperationFileSnapshotRecord> snapshots,
        IReadOnlyList<OperationItemRelationRecord>? relationsAtBegin = null,
        OperationRecord? operation = null,
        CancellationToken ct = default)
    {
        var logFloor = operation?.CanonVersion;

        var findings = new List<BatchVerificationFinding>();
        var unproven = new List<string>();

        // The seal is checked before the catalog is reached, so a seal finding survives even when
        // the database is unavailable.
        if (operation != null)
        {
            CheckTheSeal(operation, items, findings, unproven);
        }

        var databasePath = CatalogStoragePathResolver.ResolveDatabasePath(_catalogRoot, false);
        if (!StorageAvailabilityHelper.FileExistsSafe(databasePath))
        {
            // Without the catalog nothing can be checked. What the journal recorded is
            // still worth showing, so say exactly what could not be done.
            return WhatTheJournalAloneSaid(
                findings,
                $"the catalog database at '{databasePath}' could not be reached");
        }

        // Only applied items are verified. Skipped or failed items make no claim that the disk
        // could contradict.
        var applied = items
            .Where(item => item.Status == OperationItemStatus.Applied)
            .ToList();

        // With nothing applied, the report still counts as having run, and any seal finding made
        // above is kept.
        if (applied.Count == 0)
        {
            return new BatchVerificationReport
            {
                Findings = findings,
                ItemsChecked = 0,
                Unproven = unproven,
                Ran = true
            };
        }

        var itemsChecked = 0;
        var hashesChecked = 0;
        var fieldsChecked = 0;
        var requiredChecksNotRun = 0;

        // Snapshots with no item id belong to no item and are dropped here. Grouping first means
        // each item's lookup is a dictionary hit rather than a scan.
        var snapshotsByItem = snapshots
            .Where(snapshot => snapshot.ItemId != null)
            .GroupBy(snapshot => snapshot.ItemId!.Value)
            .ToDictionary(group => group.Key, group => group.ToList());

        try
        {
            // The connection is read-only and unpooled, so the check can never write to the
            // catalog and leaves no pooled handle on the database file afterwards.
            await using var connection = new SqliteConnection(
                $"Data Source={databasePath};Mode=ReadOnly;Pooling=False");
            await connection.OpenAsync(ct).ConfigureAwait(false);

            foreach (var item in applied)
            {
                ct.ThrowIfCancellationRequested();
                // This check runs before the path and removal checks, because every later step
                // assumes the item reached the destination the manifest planned.
                if (DestinationDisagreesWithThePlan(item))
                {
                    // One finding for the item; what follows assumes the outcome the
                    // manifest asked for, so it would only say it again.
                    itemsChecked++;
                    findings.Add(new BatchVerificationFinding
                    {
                        Kind = BatchFindingKind.DestinationDisagreesWithPlan,
                        ItemId = item.ItemId,
                        SourcePath = item.SourcePath,
                        Detail = item.PlannedTargetPath is { } planned
                            ? item.TargetPath is { } went
                                ? $"planned for '{planned}' and recorded as '{went}'"
                                : $"marked applied with a planned destination ('{planned}') " +
                                  "and no record of where it went"
                            : $"planned as an edit to '{item.FieldKey}' in place and recorded " +
                              $"as having gone to '{item.TargetPath}'"
                    });
                    continue;
                }

                // A metadata edit names its file only through the target; the source is
                // the path that preceded it.
                var path = item.TargetPath ?? item.SourcePath;

                if (string.IsNullOrWhiteSpace(path))
                {
                    unproven.Add($"item {item.ItemId} records no path, so nothing about it can be checked");
                    continue;
                }

                // Items without a path are not counted as checked. Those reported as disagreeing
                // with the plan are counted.
                itemsChecked++;

                if (RemovalKinds.Contains(item.ChangeKind))
                {
                    if (Exists(path))
                    {
                        findings.Add(new BatchVerificationFinding
                        {
                            Kind = BatchFindingKind.ClaimedButContradicted,
                            ItemId = item.ItemId,
                            SourcePath = path,
                            Detail = "marked applied as a removal, and it is still there"
                        });
                    }

                    continue;
                }

                if (!snapshotsByItem.TryGetValue(item.ItemId, out var forItem))
                {
                    forItem = new List<OperationFileSnapshotRecord>();
                }

                // Refused snapshots that agree on a path are one refusal seen twice.
                var refused = forItem
                    .Where(snapshot => snapshot.PublicationState == PublicationState.PublicationRefused)
                    .GroupBy(snapshot => snapshot.SourcePath, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToList();

                if (refused.Count > 0)
                {
                    // A refused publication is itself the durable answer: nothing was
                    // written. That is reported even without a target path.
                    foreach (var snapshot in refused)
                    {
                        findings.Add(new BatchVerificationFinding
                        {
                            Kind = BatchFindingKind.PublicationRefused,
                            ItemId = item.ItemId,
                            SourcePath = snapshot.SourcePath,
                            Detail = "marked applied, but its publication was refused and nothing was written",
                        });
                    }

                    // Checking continues past a refusal when the item still has a target or
                    // published or non-final snapshots that can be examined.
                    if (item.TargetPath == null &&
                        !forItem.Any(snapshot =>
                            snapshot.PublicationState == PublicationState.Published ||
                            snapshot.VersionKind == FileVersionKind.NonFinalBeforeCatalogUri))
                    {
                        // With no path and nothing published, the refusal above is all
                        // there is to say about this item.
                        continue;
                    }
                }

                foreach (var snapshot in forItem.Where(snapshot =>
                    snapshot.PublicationState == PublicationState.RecoveryUnknown))
                {
                    unproven.Add($"'{Path.GetFileName(snapshot.SourcePath)}' was published " +
                        "through the guarded path and no receipt was recorded for it");
                }

                // A snapshot that published an absence claims the path was removed. Anything found
                // there, file or directory, contradicts it.
                foreach (var snapshot in forItem
                    .Where(snapshot => snapshot is
                    {
                        PublicationState: PublicationState.Published,
                        PublishedAbsence: true
                    })
                    .Where(snapshot =>
                        StorageAvailabilityHelper.FileExistsSafe(snapshot.SourcePath) ||
                        Directory.Exists(snapshot.SourcePath)))
                {
                    findings.Add(new BatchVerificationFinding
                    {
                        Kind = BatchFindingKind.DestinationDisagreesWithPlan,
                        ItemId = item.ItemId,
                        SourcePath = snapshot.SourcePath,
                        Detail = "the journal says this was removed and something is there",
                    });
                }

                // Every other path the journal says was published, each missing one
                // named exactly once.
                var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var published in forItem
                    .Where(snapshot => snapshot is
                    {
                        PublicationState: PublicationState.Published,
                        PublishedAbsence: false
                    })
                    .Select(snapshot => snapshot.SourcePath)
                    .Where(published => !string.Equals(published, path, StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(published => !StorageAvailabilityHelper.FileExistsSafe(published)))
                {
                    // These paths are remembered so the derivatives loop does not report the same
                    // missing file again.
                    claimed.Add(published);
                    findings.Add(new BatchVerificationFinding
                    {
                        Kind = BatchFindingKind.ArtifactMissing,
                        ItemId = item.ItemId,
                        SourcePath = published,
                        Detail = "the journal says this was published and there is nothing there"
                    });
                }

                if (!Exists(path))
                {
                    findings.Add(new BatchVerificationFinding
                    {
                        Kind = BatchFindingKind.ArtifactMissing,
                        ItemId = item.ItemId,
                        SourcePath = path,
                        Detail = "the manifest says this was edited and there is nothing there"
                    });
                }
                else if (item.TargetPath == null)
                {
                    // The other files this item wrote: one entry per path, the file
                    // itself left out.
                    var derivatives = forItem
                        .Where(snapshot => !snapshot.PublishedAbsence)
                        .Where(snapshot =>
                            snapshot.VersionKind == FileVersionKind.NonFinalBeforeCatalogUri ||
                            snapshot.PublicationState == PublicationState.Published)
                        .Where(snapshot => !string.Equals(snapshot.SourcePath, path, StringComparison.OrdinalIgnoreCase))
                        .GroupBy(snapshot => snapshot.SourcePath, StringComparer.OrdinalIgnoreCase)
                        .Select(group => group.First())
                        .ToList();

                    var attestedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // This first read only decides whether a MetadataEdit must be reported as
                    // unreadable. Other change kinds that fail to parse are passed over silently.
                    if (!MetadataOperationPlan.TryReadForVerification(
                            item,
                            out var plannedValues,
                            out var plannedDigests) &&
                        string.Equals(item.ChangeKind, "MetadataEdit", StringComparison.Ordinal))
                    {
                        requiredChecksNotRun++;
                        unproven.Add($"'{Path.GetFileName(path)}': what this item planned was stored " +
                            "too long to keep and carries no digest, so its fields could not be checked");
                    }

                    if (MetadataOperationPlan.TryReadForVerification(
                            item,
                            out plannedValues,
                            out plannedDigests))
                    {
                        var plannedFields = plannedValues.Keys.Concat(plannedDigests.Keys).ToList();
                        var iptcFields = plannedFields
                            .Where(FileMetadataService.IsIptcFieldKey)
                            .ToList();
                        foreach (var field in plannedFields.Except(iptcFields))
                        {
                            unproven.Add($"'{Path.GetFileName(path)}': the EXIF field " +
                                $"'{field}' is not read back yet");
                        }

                        // Files are chosen in this order: the recorded derivatives first, then the
                        // file itself if it is neither raw nor video, otherwise nothing. With no
                        // IPTC fields nothing is read back at all.
                        List<string> files = iptcFields.Count == 0
                            ? []
                            : derivatives.Count > 0
                                ? derivatives.Select(snapshot => snapshot.SourcePath).ToList()
                                : !RawImageDecoder.IsRawFile(path) && !MediaFileSupport.IsVideoPath(path)
                                    ? [path]
                                    : [];

                        if (iptcFields.Count > 0 && files.Count == 0)
                        {
                            requiredChecksNotRun++;
                            unproven.Add($"'{Path.GetFileName(path)}': the sidecar this edit " +
                                "wrote is not recorded, so its fields could not be read back");
                        }

                        // Only a plan whose every field is read back can vouch for a file.
                        var attested = iptcFields.Count == plannedFields.Count;
                        var expected = iptcFields
                            .Where(plannedValues.ContainsKey)
                            .ToDictionary(field => field, field => plannedValues[field],
                                StringComparer.Ordinal);
                        var expectedDigests = iptcFields
                            .Where(plannedDigests.ContainsKey)
                            .ToDictionary(field => field, field => plannedDigests[field],
                                StringComparer.Ordinal);

                        foreach (var file in files)
                        {
                            if (!FileMetadataService.CanReadBackForVerification(file))
                            {
                                unproven.Add($"'{Path.GetFileName(file)}': this format's " +
                                    "metadata is not read back");
                                continue;
                            }

                            // Values planned under another field canon are not compared
                            // under this one.
                            if (logFloor != 1)
                            {
                                requiredChecksNotRun++;
                                unproven.Add($"'{Path.GetFileName(file)}': planned under field " +
                                    $"canon {logFloor?.ToString() ?? "(none recorded)"}, and this " +
                                    $"build compares under {1}, so its fields " +
                                    "were not read back");
                                continue;
                            }

                            try
                            {
                                var metadata = await FileMetadataService
                                    .ReadForVerificationAsync(file, ct)
                                    .ConfigureAwait(false);

                                // Fields planned only as a digest are compared once the
                                // sidecar's own bytes give their values back.
                                var recovered = FieldReadback.RecoverPlannedValues(
                                    file, expectedDigests, metadata, unproven);
                                // Each digest-only field whose value could not be recovered from
                                // the sidecar counts as one required check not run. For example, 3
                                // planned digests with 1 recovered adds 2.
                                requiredChecksNotRun += expectedDigests.Count - recovered.Count;
                                var comparedAgainst = recovered.Count == 0
                                    ? expected
                                    : expected.Concat(recovered)
                                        .ToDictionary(pair => pair.Key, pair => pair.Value,
                                            StringComparer.Ordinal);

                                var outcome = FieldReadback.Compare(
                                    item, file, comparedAgainst, metadata, plannedFields);
                                findings.AddRange(outcome.Findings);
                                unproven.AddRange(outcome.Unproven);
                                fieldsChecked += outcome.FieldsChecked;

                                // Every planned field read back and matched: the file needs
                                // no further hash check.
                                if (attested && outcome.FieldsChecked == iptcFields.Count &&
                                    outcome.Findings.Count == 0)
                                {
                                    attestedFiles.Add(file);
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // A file that throws while being read counts as a required check
                                // not run, not as a contradiction.
                                requiredChecksNotRun++;
                                unproven.Add($"'{Path.GetFileName(file)}' could not be read back to " +
                                    $"check its fields: {ex.GetType().Name}: {ex.Message}");
                            }
                        }
                    }

                    // The item's own file is hashed only when no derivatives were recorded. When
                    // derivatives exist, the derivatives carry the change and each is checked in
                    // the loop below.
                    if (derivatives.Count == 0 && !attestedFiles.Contains(path) &&
                        CheckThatTheFileActuallyChanged(item, path, snapshotsByItem, findings, unproven))
                    {
                        hashesChecked++;
                    }

                    foreach (var snapshot in derivatives)
                    {
                        if (claimed.Contains(snapshot.SourcePath))
                        {
                            // Already reported above, once per path - not a second time
                            // here for the same missing file.
                            continue;
                        }

                        if (!StorageAvailabilityHelper.FileExistsSafe(snapshot.SourcePath))
                        {
                            findings.Add(new BatchVerificationFinding
                            {
                                Kind = BatchFindingKind.ArtifactMissing,
                                ItemId = item.ItemId,
                                SourcePath = snapshot.SourcePath,
                                Detail = $"the item wrote '{Path.GetFileName(snapshot.SourcePath)}' " +
                                    "and there is nothing there"
                            });
                        }
                        else if (snapshot.VersionKind != FileVersionKind.NonFinalBeforeCatalogUri &&
                            !attestedFiles.Contains(snapshot.SourcePath) &&
                            CheckThatTheFileActuallyChanged(
                                item,
                                snapshot.SourcePath,
                                snapshotsByItem,
                                findings,
                                unproven))
                        {
                            hashesChecked++;
                        }
                    }
                }

                if (item.FileId is { } fileId)
                {
                    await CheckTheCatalogRowAsync(connection, item, fileId, findings, ct)
                        .ConfigureAwait(false);
                }
                else
                {
                    unproven.Add($"'{Path.GetFileName(path)}' carries no catalog identity, " +
                        "so the catalog rows and release links it affects could not be checked");
                }
            }

            // Orphans and relation drift are checked once for the whole batch after the loop,
            // because both look across every applied item at once.
            await CheckForOrphanedReleaseLinksAsync(connection, applied, findings, unproven, ct)
                .ConfigureAwait(false);

            await CheckRelationsAgainstTheStartAsync(
                connection, applied, relationsAtBegin, findings, unproven, ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "The batch verification for {CatalogRoot} could not complete.", _catalogRoot);
            return WhatTheJournalAloneSaid(
                findings,
                $"the check could not complete: {ex.GetType().Name}: {ex.Message}");
        }

        return new BatchVerificationReport
        {
            Findings = findings,
            ItemsChecked = itemsChecked,
            HashesChecked = hashesChecked,
            FieldsChecked = fieldsChecked,
            RequiredChecksNotRun = requiredChecksNotRun,
            Unproven = unproven,
            Ran = true
        };
    }

    /// <summary>
    /// Whether anything, file or directory, is at the path. Presence only; it says
    /// nothing about content.
    /// </summary>
    private static bool Exists(string path)
    {
        // Directory checks swallow every exception, so an unreadable location reads as absent
        // rather than aborting the batch.
        return StorageAvailabilityHelper.FileExistsSafe(path) || SafeDirectoryExists(path);
    }

    private static bool SafeDirectoryExists(string path)
    {
        try { return Directory.Exists(path); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Compares the file against what was recorded before the write: the content hash
    /// where one was taken, otherwise the size and time. Returns true only when a hash
    /// comparison ran.
    /// </summary>
    private static bool CheckThatTheFileActuallyChanged(
        OperationItemRecord item,
        string path,
        IReadOnlyDictionary<Guid, List<OperationFileSnapshotRecord>> snapshotsByItem,
        ICollection<BatchVerificationFinding> findings,
        ICollection<string> unproven)
    {
        if (!snapshotsByItem.TryGetValue(item.ItemId, out var itemSnapshots))
        {
            unproven.Add($"'{Path.GetFileName(path)}' was not taken into custody, " +
                "so whether it changed cannot be told");
            return false;
        }

        // The first snapshot for the path is used. Paths are compared case-insensitively, in line
        // with the rest of the check.
        var snapshot = itemSnapshots.FirstOrDefault(candidate =>
            string.Equals(candidate.SourcePath, path, StringComparison.OrdinalIgnoreCase));

        if (snapshot == null)
        {
            unproven.Add($"'{Path.GetFileName(path)}' has custody of other files " +
                "under the same item, but not of itself");
            return false;
        }

        if (!string.IsNullOrEmpty(snapshot.ContentSha256))
        {
            return CompareAgainstTheBeforeHash(
                item, path, snapshot.ContentSha256!, findings, unproven);
        }

        // No hash was captured before the write. What remains is comparing the file
        // against the size and time recorded then: weaker, because a write of the same
        // length inside the same two seconds looks like no edit.
        if (snapshot.OriginalSize == null || snapshot.OriginalModifiedAtUtc == null)
        {
            unproven.Add($"'{Path.GetFileName(path)}' has a snapshot with no " +
                "size or time recorded");
            return false;
        }

        var expectedSize = snapshot.OriginalSize.Value;
        var expectedTime = snapshot.OriginalModifiedAtUtc.Value;

        try
        {
            var info = new FileInfo(path);
            if (info.Length != expectedSize)
            {
                return false;
            }

            var drift = info.LastWriteTimeUtc - expectedTime;
            // Two seconds of tolerance absorbs the coarse timestamps some filesystems keep. For
            // example, a write recorded at 10:00:00 and read at 10:00:01.5 still counts as the
            // same time.
            if (Math.Abs(drift.TotalSeconds) > 2)
            {
                return false;
            }

            findings.Add(new BatchVerificationFinding
            {
                Kind = BatchFindingKind.ClaimedButContradicted,
                ItemId = item.ItemId,
                SourcePath = path,
                Detail = $"marked applied, but the file is still {expectedSize} bytes at {expectedTime:u}"
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            unproven.Add($"'{Path.GetFileName(path)}' could not be read back: {ex.GetType().Name}");
        }

        // The size-and-time fallback never counts as a hash check, whatever it finds.
        return false;
    }

    private static bool CompareAgainstTheBeforeHash(
        OperationItemRecord item,
        string path,
        string beforeHash,
        ICollection<BatchVerificationFinding> findings,
        ICollection<string> unproven)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // The hash is lower-cased hex so that it matches the recorded form. The comparison is
            // case-insensitive all the same.
            var afterHash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();

            if (string.Equals(afterHash, beforeHash, StringComparison.OrdinalIgnoreCase))
            {
                findings.Add(new BatchVerificationFinding
                {
                    Kind = BatchFindingKind.ClaimedButContradicted,
                    ItemId = item.ItemId,
                    SourcePath = path,
                    Detail = "marked applied, and the content hash is the one taken before " +
                        $"the write ({beforeHash[..12]}...)"
                });
            }

            // True means a hash was compared, whether or not it contradicted the claim. The caller
            // counts it either way.
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            unproven.Add($"'{Path.GetFileName(path)}' could not be hashed back: {ex.GetType().Name}");
            return false;
        }
    }

    /// <summary>
    /// Compares the release and stock relations of every item expected to leave them
    /// alone against what was recorded when the batch began, per table: rows gone,
    /// rows new and rows changed.
    /// </summary>
    private static async Task CheckRelationsAgainstTheStartAsync(
        SqliteConnection connection,
        IReadOnlyList<OperationItemRecord> applied,
        IReadOnlyList<OperationItemRelationRecord>? relationsAtBegin,
        ICollection<BatchVerificationFinding> findings,
        ICollection<string> unproven,
        CancellationToken ct)
    {
        // Only items that kept their file and its location are expected to leave relations alone.
        // Removals and relocations legitimately change them.
        var expecting = applied.Where(ExpectsRelationsUnchanged).ToList();
        if (expecting.Count == 0)
            return;

        // Nothing recorded at the start means there is no baseline, and that is the
        // finding to give.
        if (relationsAtBegin == null)
        {
            foreach (var item in expecting)
                unproven.Add($"'{Path.GetFileName(item.TargetPath ?? item.SourcePath)}' - its release and " +
                    "stock rows were not observed when the batch began, so whether they changed cannot be told");
            return;
        }

        var now = (await RelationalObservation.ObserveAsync(
                connection,
                expecting.Select(item => item.FileId!.Value).Distinct().ToList(),
                ct).ConfigureAwait(false))
            .ToLookup(row => row.FileId);

        // Indexed once before the loop rather than searched per item.
        var beforeByItem = relationsAtBegin.ToLookup(row => row.ItemId);

        foreach (var item in expecting)
        {
            // Rows are keyed by table and row key, so a row's value hash can differ while the row
            // itself still counts as present.
            var before = beforeByItem[item.ItemId]
                .ToDictionary(
                    row => (row.TableName, row.RowKey),
                    row => row.ValueHash);

            var after = now[item.FileId!.Value]
                .ToDictionary(
                    row => (row.Table, row.RowKey),
                    row => row.ValueHash);

            foreach (var table in RelationalObservation.Tables)
            {
                var vanished = before.Keys.Count(key =>
                    key.Item1 == table && !after.ContainsKey(key));
                var arrived = after.Keys.Count(key =>
                    key.Item1 == table && !before.ContainsKey(key));
                // Only rows present on both sides are counted as altered. A row that vanished or
                // arrived is never also counted as changed.
                var altered = before.Count(pair =>
                    pair.Key.Item1 == table &&
                    after.TryGetValue(pair.Key, out var afterHash) &&
                    afterHash != pair.Value);

                // One finding per table that drifted. The cause is not inferred, because this
                // batch is not the only thing that could have written those rows.
                if (vanished != 0 || arrived != 0 || altered != 0)
                {
                    findings.Add(new BatchVerificationFinding
                    {
                        Kind = BatchFindingKind.RelationshipLost,
                        ItemId = item.ItemId,
                        SourcePath = item.TargetPath ?? item.SourcePath,
                        Detail = $"{table}: {vanished} row(s) gone, {arrived} new, {altered} changed - " +
                            "changed during this batch, cause unknown"
                    });
                }
            }
        }
    }

    private static async Task CheckForOrphanedReleaseLinksAsync(
        SqliteConnection connection,
        IReadOnlyList<OperationItemRecord> applied,
        ICollection<BatchVerificationFinding> findings,
        ICollection<string> unproven,
        CancellationToken ct)
    {
        // Ids are compared as strings, matching how file_id is stored and bound in these queries.
        var fileIds = applied
            .Where(item => item.FileId != null)
            .Select(item => item.FileId!.Value.ToString())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (fileIds.Count == 0)
        {
            return;
        }

        foreach (var table in UnlinkedReleaseTables)
        {
            try
            {
                // Rows that still name one of this batch's files after the catalog lost
                // that file's row.
                var orphans = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                    $"SELECT COUNT(*) FROM {table}\nWHERE file_id IN @FileIds\n  AND file_id NOT IN (SELECT file_id FROM files)",
                    new { FileIds = fileIds },
                    cancellationToken: ct)).ConfigureAwait(false);

                if (orphans > 0)
                {
                    findings.Add(new BatchVerificationFinding
                    {
                        Kind = BatchFindingKind.OrphanedReleaseLink,
                        Detail = $"{orphans} row(s) in {table} name a file the catalog no longer has"
                    });
                }
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 1)
            {
                unproven.Add($"{table} is not present in this catalog");
            }
        }
    }

    private static async Task CheckTheCatalogRowAsync(
        SqliteConnection connection,
        OperationItemRecord item,
        Guid fileId,
        ICollection<BatchVerificationFinding> findings,
        CancellationToken ct)
    {
        var exists = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM files WHERE file_id = @FileId",
            new { FileId = fileId.ToString() },
            cancellationToken: ct)).ConfigureAwait(false);

        // Only absence matters here. A present row is not compared field by field.
        if (exists > 0)
        {
            return;
        }

        findings.Add(new BatchVerificationFinding
        {
            Kind = BatchFindingKind.CatalogRowMissing,
            ItemId = item.ItemId,
            SourcePath = item.TargetPath ?? item.SourcePath,
            Detail = $"the catalog no longer has file {fileId}; anything cascading from it went with it"
        });
    }

    private static void CheckTheSeal(
        OperationRecord operation,
        IReadOnlyList<OperationItemRecord> items,
        ICollection<BatchVerificationFinding> findings,
        ICollection<string> unproven)
    {
        // Operations recorded without a seal are reported as unprovable rather than as altered.
        if (operation.PlanSha256 is not { } sealed_)
        {
            unproven.Add("this operation was recorded before plans carried a seal, so whether its manifest " +
                "still says what it said cannot be checked");
            return;
        }

        var current = OperationPlanSeal.ComputeFromJournal(operation, items);
        // The seal is compared ordinally, byte for byte, as a digest string.
        if (string.Equals(current, sealed_, StringComparison.Ordinal))
        {
            return;
        }

        findings.Add(new BatchVerificationFinding
        {
            Kind = BatchFindingKind.PlanAltered,
            ItemId = null,
            SourcePath = null,
            Detail = $"the manifest no longer matches the seal written when the operation began " +
                $"(sealed {Shorten(sealed_)}, now {Shorten(current)})"
        });
    }

    /// <summary>
    /// Digests of 12 characters or fewer are shown whole.
    /// </summary>
    private static string Shorten(string digest) => digest.Length > 12 ? digest[..12] : digest;

    /// <summary>What the batch said it had done, when the check itself could not run:
    /// the report says only that the job could not be done, and why.</summary>
    private static BatchVerificationReport WhatTheJournalAloneSaid(
        List<BatchVerificationFinding> findings,
        string reason)
        => new()
        {
            Findings = findings,
            ItemsChecked = 0,
            Unproven = [reason],
            Ran = false
        };

    /// <summary>Whether the item went somewhere other than the manifest planned:
    /// compared on the full recorded destination, or, for an in-place edit, whether a
    /// destination was recorded at all.</summary>
    private static bool DestinationDisagreesWithThePlan(OperationItemRecord item)
        => item.PlannedTargetPath is { } planned
            ? !string.Equals(item.TargetPath, planned, FolderPaths.Comparison)
            : item.TargetPath is not null && item.FieldKey is not null;
}
