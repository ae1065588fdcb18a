using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Judges whether a subject file says what the operation planned to write into it,
/// reading through the guarantees the canon will answer to.
///
/// Nothing here touches a file.
///
/// It returns findings rather than recording them, so the caller decides how and
/// when they are recorded.
/// </summary>
internal static class FieldReadback
{
    /// <summary>
    /// What one subject file, as the readers found it, owes the plan.
    ///
    /// Recovered for the fields the plan could not keep on the row, so that what used
    /// to cost their subject its place in the judgment costs it nothing: one whose
    /// long text is still proven against the file, one that converted silently, and
    /// one whose file can no longer answer the question at all are no longer
    /// interchangeable as unknowns. Each is answered, judged, or - when neither is
    /// possible - said to be unproven as such, rather than dropped from the picture.
    /// </summary>
    public static IReadOnlyDictionary<string, string> RecoverPlannedValues(
        string subjectPath,
        IReadOnlyDictionary<string, string> digestsByTagKey,
        FileMetadataService.MetadataReadback readback,
        List<string> unproven)
    {
        // Keys are compared ordinally, so two tag keys differing only in case are recovered as
        // separate fields.
        var recovered = new Dictionary<string, string>(StringComparer.Ordinal);
        var name = Path.GetFileName(subjectPath);
        foreach (var (tagKey, digest) in digestsByTagKey)
        {
            // A blank digest cannot be matched by any text, so the field is reported unproven
            // instead of searched for.
            if (string.IsNullOrWhiteSpace(digest))
            {
                unproven.Add(
                    $"'{name}': '{tagKey}' was stored too long to keep and carries no digest, so nothing could be checked about it");
                continue;
            }

            // The app's own XMP block is tried first, then the mapped XMP property, then IPTC. The
            // first copy whose digest matches the planned digest is taken as the planned value. An
            // absent IPTC block adds a null candidate, which the filter skips.
            var candidate = new[]
            {
                readback.XmpIptcCustom.GetValueOrDefault(tagKey),
                readback.XmpIptcMapped.GetValueOrDefault(tagKey),
                readback.Iptc?.GetValueOrDefault(tagKey),
            }.FirstOrDefault(candidate =>
                candidate is not null
                && string.Equals(
                    OperationPlanSeal.DigestValue(candidate),
                    digest,
                    StringComparison.OrdinalIgnoreCase));
            // Only a copy that digests to exactly what was planned is recovered, so a file that
            // converted the text leaves no recovered value and falls to the unproven note below.
            if (candidate is not null)
            {
                recovered[tagKey] = candidate;
                continue;
            }

            // A field with no matching copy is left out of the returned map, so it is never
            // judged, and the caller learns of it only through this note.
            unproven.Add(
                $"'{name}': '{tagKey}' was stored too long to keep, and nothing the file says digests to what was planned - "
                + "which under this canon is a question rather than a disagreement, so it is not judged");
        }

        return recovered;
    }

    /// <summary>
    /// Each IPTC field in the plan adds one to FieldsChecked. A field that agrees everywhere adds
    /// no finding, and EXIF keys are only noted as unproven. everyPlannedKey lets an EXIF alias
    /// that the wider plan writes itself be left out of the alias check, even when it is not in
    /// plannedByTagKey.
    /// </summary>
    public static Outcome Compare(
        OperationItemRecord item,
        string subjectPath,
        IReadOnlyDictionary<string, string> plannedByTagKey,
        FileMetadataService.MetadataReadback readback,
        IReadOnlyCollection<string>? everyPlannedKey = null)
    {
        var findings = new List<BatchVerificationFinding>();
        var unproven = new List<string>();
        var checkedFields = 0;
        var name = Path.GetFileName(subjectPath);

        // A caveat about the XMP read is reported once per file, cut to 240 characters, before any
        // field is looked at.
        if (readback.XmpCaveat is not null)
            unproven.Add($"'{name}': {Short(readback.XmpCaveat, 240)}");

        foreach (var (tagKey, plannedValue) in plannedByTagKey)
        {
            if (!FileMetadataService.IsIptcFieldKey(tagKey))
            {
                // EXIF fields are not read back here, and that is said rather than
                // recording an attempt that cannot succeed.
                unproven.Add($"'{name}': the EXIF field '{tagKey}' is not read back yet");
                continue;
            }

            // Only IPTC fields count as checked, so the count can be lower than the number of
            // planned entries.
            checkedFields++;
            // A null plan means the field was to be cleared. The checks below then expect each
            // store to be empty.
            var plan = FileMetadataService.CanonicalPlannedFieldValue(tagKey, plannedValue);

            // Whether any IPTC entry exists at all is carried by `Iptc`, not by the
            // dictionary's count - an entry whose value is empty is still an entry.
            var hasLegacyBlock = readback.Iptc is not null;
            var legacy = hasLegacyBlock
                ? FileMetadataService.CanonicalFieldValue(
                    tagKey,
                    readback.Iptc!.GetValueOrDefault(tagKey))
                : null;
            var expectedLegacy = hasLegacyBlock
                ? FileMetadataService.PlannedForIptcProfile(tagKey, plannedValue)
                : null;

            // With no IPTC block the IPTC copy is not judged at all, and legacyRight below is
            // true.
            var legacyMissing = !hasLegacyBlock;
            var mapped = FileMetadataService.CanonicalFieldValue(
                tagKey,
                readback.XmpIptcMapped.GetValueOrDefault(tagKey));
            var custom = FileMetadataService.CanonicalFieldValue(
                tagKey,
                readback.XmpIptcCustom.GetValueOrDefault(tagKey));
            // A recorded conflict overrides the mapped comparison, so mappedRight is false
            // whenever the XMP copies disagree.
            var conflict = readback.XmpIptcConflicts.GetValueOrDefault(tagKey);

            // What the XMP block is meant to hold is an awareness proxy, so a cut is
            // compared as a cut - judging it by byte equality, which could only ever
            // say divergence, is how every abridged field used to be reported as a
            // fault. One synthesis, consulted by the Writer's side as well, so the two
            // ends cannot come to read the same text differently.
            var expectedMapped = FileMetadataService.PlannedForXmpBlock(tagKey, plannedValue);

            // An XMP block that disagrees with itself names neither copy its writer
            // wrote, so a property is not accepted because the other one agrees.
            var mappedRight = conflict is null
                && StoreAgrees(
                    tagKey,
                    mapped,
                    plan,
                    required: FileMetadataService.XmpMapsIptcKey(tagKey),
                    inXmp: true);

            // The app's own block is held to the fitting synthesis, for the same
            // reason XMP's own is held to one.
            var customRight = StoreAgrees(tagKey, custom, expectedMapped, required: false, inXmp: true);

            // IPTC is a fixed-size record, so a value that could not fit was cut.
            // The XMP property holds the full value, so that copy can be whole while
            // the IPTC one is not - and a comparison against the full value would then
            // report a divergence that is hardcoded into the cut. The expectation has
            // to be the value the IPTC tag was actually asked to hold.
            var iptcCut = hasLegacyBlock && FileMetadataService.IptcCutLosesText(tagKey, plannedValue);
            // This is set only when the plan has a value and either there is no IPTC block or the
            // IPTC cut drops text. When set, awarenessAgrees below also needs some XMP value,
            // because XMP is then the only copy that can hold the whole text.
            var iptcRight = plan is not null
                && (legacyMissing | iptcCut);
            var hasXmpValue = mapped is not null || custom is not null;
            var xmpValue = mapped ?? custom;
            var awarenessAgrees = mappedRight
                && customRight
                && (!iptcRight || hasXmpValue);

            // expectedLegacy is only null-forgiven here. That is sound because it is computed
            // whenever hasLegacyBlock is true.
            var legacyRight = !hasLegacyBlock
                || FileMetadataService.CanonicalEquals(tagKey, legacy, expectedLegacy!);

            // SubjectReference is also held against the XMP subject code, so a
            // conversion that preserved the designation is accepted as the designation.
            var subjectAgrees = tagKey != "SubjectReference"
                || FileMetadataService.SubjectCodesAgree(
                    plannedValue,
                    readback.XmpIptcMapped.GetValueOrDefault("Iptc4xmpCore:SubjectCode"));

            // A field can also have an EXIF alias. When the plan does not write that
            // alias itself, the file's EXIF copy is held to the planned value too.
            var exifAlias = FileMetadataService.ExifAliasOf(tagKey);
            string? aliasValue = null;
            var aliasRight = true;
            // The alias is only checked when EXIF was read and no part of the plan writes the
            // alias itself. Otherwise aliasRight stays true.
            if (exifAlias is not null
                && readback.Exif is not null
                && !plannedByTagKey.ContainsKey(exifAlias)
                && (everyPlannedKey is null || !everyPlannedKey.Contains(exifAlias)))
            {
                aliasValue = readback.Exif.GetValueOrDefault(exifAlias);
                aliasRight = FileMetadataService.ExifAliasHolds(tagKey, aliasValue, plannedValue);
            }

            // The order is deliberate. The alias and subject-code findings are reported only when
            // XMP and IPTC both agree, so each field yields at most one finding.
            if (awarenessAgrees && legacyRight && !aliasRight)
                findings.Add(new BatchVerificationFinding
                {
                    Kind = BatchFindingKind.MetadataWriteMismatch,
                    ItemId = item.ItemId,
                    SourcePath = subjectPath,
                    Detail = $"'{tagKey}' was to "
                             + (plan is null ? "be cleared" : $"say '{Short(plan)}'")
                             + $", and the file's EXIF {exifAlias}, which the writer also wrote, says '{Short(aliasValue ?? "(nothing)")}'",
                });
            else if (awarenessAgrees && legacyRight && !subjectAgrees)
                findings.Add(new BatchVerificationFinding
                {
                    Kind = BatchFindingKind.MetadataWriteMismatch,
                    ItemId = item.ItemId,
                    SourcePath = subjectPath,
                    Detail = $"'{tagKey}' was to "
                             + (plan is null ? "be cleared" : $"say '{Short(plan)}'")
                             + $", and the file's XMP Iptc4xmpCore:SubjectCode says '{Short(readback.XmpIptcMapped.GetValueOrDefault("Iptc4xmpCore:SubjectCode") ?? string.Empty)}'",
                });
            else if (!(awarenessAgrees && legacyRight))
            {
                // A field that was to be cleared but still holds text is always a mismatch,
                // whichever store kept it.
                if (plan is null)
                {
                    findings.Add(new BatchVerificationFinding
                    {
                        Kind = BatchFindingKind.MetadataWriteMismatch,
                        ItemId = item.ItemId,
                        SourcePath = subjectPath,
                        Detail = $"'{tagKey}' was to be cleared, and the file still says {WhatTheFileSays(mapped, mappedRight, custom, customRight, legacy, legacyRight, hasLegacyBlock, conflict)}",
                    });
                }
                else if (iptcCut && !hasXmpValue)
                {
                    // The plan held more here than this tag can carry, so the
                    // shortfall names that constraint.
                    findings.Add(new BatchVerificationFinding
                    {
                        Kind = BatchFindingKind.MetadataWriteMismatch,
                        ItemId = item.ItemId,
                        SourcePath = subjectPath,
                        Detail = $"'{tagKey}' was to say '{Short(plan)}', and the file keeps only what the IPTC tag can hold: {WhatTheFileSays(mapped, mappedRight, custom, customRight, legacy, legacyRight, hasLegacyBlock, conflict)}",
                    });
                }
                else if (xmpValue is null && legacy is null)
                {
                    // Nothing in the file holds the field, so this is recorded as unverified
                    // rather than a mismatch.
                    findings.Add(new BatchVerificationFinding
                    {
                        Kind = BatchFindingKind.MetadataWriteUnverified,
                        ItemId = item.ItemId,
                        SourcePath = subjectPath,
                        Detail = $"'{tagKey}' was to say '{Short(plan)}', and the file has no such field",
                    });
                }
                else if (xmpValue is not null && awarenessAgrees && !legacyRight)
                {
                    // XMP holds the planned text but IPTC does not, so the copies split. That is
                    // reported as uncertain rather than as a mismatch.
                    findings.Add(new BatchVerificationFinding
                    {
                        Kind = BatchFindingKind.MetadataWriteUncertain,
                        ItemId = item.ItemId,
                        SourcePath = subjectPath,
                        Detail = $"'{tagKey}': XMP says '{Short(xmpValue)}' as planned, IPTC says '{Short(legacy ?? "(nothing)")}'",
                    });
                }
                else if (hasLegacyBlock && legacyRight && !awarenessAgrees)
                {
                    // This is the reverse split: IPTC is as planned and XMP is not.
                    findings.Add(new BatchVerificationFinding
                    {
                        Kind = BatchFindingKind.MetadataWriteUncertain,
                        ItemId = item.ItemId,
                        SourcePath = subjectPath,
                        Detail = $"'{tagKey}': IPTC says '{Short(legacy)}' as planned, {WhatXmpSays(mapped, mappedRight, custom, customRight, conflict)}",
                    });
                }
                else
                {
                    // Every other case, including a plan that reached neither copy, is a plain
                    // mismatch.
                    findings.Add(new BatchVerificationFinding
                    {
                        Kind = BatchFindingKind.MetadataWriteMismatch,
                        ItemId = item.ItemId,
                        SourcePath = subjectPath,
                        Detail = $"'{tagKey}' was to say '{Short(plan)}', and the file says {WhatTheFileSays(mapped, mappedRight, custom, customRight, legacy, legacyRight, hasLegacyBlock, conflict)}",
                    });
                }
            }
        }

        return new Outcome(findings, checkedFields, unproven);
    }

    private static bool StoreAgrees(
        string tagKey,
        string? value,
        string? expected,
        bool required,
        bool inXmp = false)
    {
        // An expected null means the store must be empty. A missing value is accepted only when
        // the store is not required to hold the field.
        if (expected is null)
            return value is null;
        if (value is null)
            return !required;
        // A value held in an XMP block is measured against the text XMP stores. Every
        // other store goes through the plain comparison, so the two notions are
        // decided in exactly one place.
        return inXmp
            ? FileMetadataService.CanonicalEqualsInXmp(tagKey, value, expected)
            : FileMetadataService.CanonicalEquals(tagKey, value, expected);
    }

    /// <summary>Cut for display only, with the true length named when anything is removed.</summary>
    private static string Short(string? value, int keep = 120)
        => value is null
            ? string.Empty
            : value.Length > keep
                ? $"{value[..keep]}... ({value.Length} characters)"
                : value;

    /// <summary>Names what XMP said, however many copies there were to say it in.</summary>
    private static string WhatXmpSays(
        string? mapped,
        bool mappedRight,
        string? custom,
        bool customRight,
        string? conflict = null)
    {
        // There are at most two complaints: one about the mapped property or the conflict, and one
        // about the app's block.
        var complaints = new List<string>(2);
        if (conflict is not null)
            complaints.Add($"the XMP properties disagree ({Short(conflict)})");
        else if (!mappedRight)
            complaints.Add(mapped is null
                ? "the XMP property has no such field"
                : $"the XMP property says '{Short(mapped)}'");
        if (!customRight)
            complaints.Add(custom is null
                ? "the app's XMP block has no such field"
                : $"the app's XMP block says '{Short(custom)}'");

        if (complaints.Count > 0)
            return string.Join(" and ", complaints);

        // With no complaint, this names whichever XMP copy holds text, mapped first.
        var said = mapped ?? custom;
        return said is null ? "XMP has no such field" : $"XMP says '{Short(said)}' as planned";
    }

    /// <summary>Names what the file said, XMP first and then IPTC.</summary>
    private static string WhatTheFileSays(
        string? mapped,
        bool mappedRight,
        string? custom,
        bool customRight,
        string? legacy,
        bool legacyRight,
        bool hasLegacyBlock,
        string? conflict = null)
    {
        var xmp = WhatXmpSays(mapped, mappedRight, custom, customRight, conflict);
        if (!hasLegacyBlock)
            return xmp;

        // A missing IPTC entry reads the same whether or not it was right. Only a present value
        // shows whether it matched the plan.
        var iptc = legacyRight
            ? (legacy is null ? "IPTC has no such field" : $"IPTC says '{Short(legacy)}' as planned")
            : (legacy is null ? "IPTC has no such field" : $"IPTC says '{Short(legacy)}'");
        return $"{xmp}, and {iptc}";
    }

    /// <summary>What one field's comparison found, pending who records it.</summary>
    /// <param name="Unproven">
    /// What the read-back could not bring to bear on anything. Said aloud by the
    /// verifier rather than dropped, so that "says nothing" and "could not be
    /// looked at" are not the same sentence - one is a finding, the other is a
    /// limitation, and a reviewer deciding whether the write is sound needs to tell
    /// them apart.
    /// </param>
    public sealed record Outcome(
        IReadOnlyList<BatchVerificationFinding> Findings,
        int FieldsChecked,
        IReadOnlyList<string> Unproven);
}
