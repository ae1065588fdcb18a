namespace SytaRio.Core.Models;

/// <summary>
/// The result of a whole-batch verification. <see cref="Ran"/> distinguishes
/// a verification that was not carried out from one that was checked and
/// consistent - the phrase Summarize returns for a consistent batch means
/// the second one only.
/// </summary>
public sealed record BatchVerificationReport
{
    /// <summary>
    /// The item summary used when the checks were actually carried out and
    /// every one agreed: "verified".
    /// </summary>
    public const string VerifiedPrefix = "verified";

    /// <summary>
    /// "inconsistent" followed by what disagreed.
    /// </summary>
    public const string InconsistentPrefix = "inconsistent";

    /// <summary>
    /// "not fully proven" followed by what could not be checked: nothing was
    /// inconsistent, but one or more checks were not carried out.
    /// </summary>
    public const string NotFullyProvenPrefix = "not fully proven";

    /// <summary>
    /// "not verified" followed, when there is something to say, by the
    /// unproven reason.
    /// </summary>
    public const string NotVerifiedPrefix = "not verified";

    /// <summary>
    /// The longest summary a report is stored with. Finding text names file
    /// paths, so an unbounded one could be longer than the column it is
    /// persisted in.
    /// </summary>
    public const int MaxNoteLength = 1000;

    public required IReadOnlyList<BatchVerificationFinding> Findings { get; init; }
    public required int ItemsChecked { get; init; }
    /// <summary>
    /// When this is above zero, the summary reads "N item(s) checked, M by hash".
    /// </summary>
    public int HashesChecked { get; init; }

    /// <summary>
    /// Why the whole batch could not be verified against stored values at all,
    /// when that is the case.
    /// </summary>
    public required IReadOnlyList<string> Unproven { get; init; }

    /// <summary>
    /// How many individual indexed fields were compared against the archive's
    /// own stored values, across all items.
    /// </summary>
    public int FieldsChecked { get; init; }

    /// <summary>
    /// How many required checks could not be carried out; the count is
    /// mentioned in the summary.
    /// </summary>
    public int RequiredChecksNotRun { get; init; }

    public required bool Ran { get; init; }

    /// <summary>
    /// This counts findings only, so it is also true for a NotRun report or one with unproven
    /// checks. Use Outcome to tell whether a batch was verified.
    /// </summary>
    public bool IsConsistent => Findings.Count == 0;

    /// <summary>
    /// Inconsistent when anything disagreed; Verified only when the
    /// verification ran and nothing remained unproven; otherwise Incomplete.
    /// </summary>
    public VerificationOutcome Outcome
    {
        get
        {
            // Findings decide first, so a report that did not run but found disagreements is still
            // Inconsistent.
            if (Findings.Count > 0)
            {
                return VerificationOutcome.Inconsistent;
            }

            return Ran && Unproven.Count == 0 && RequiredChecksNotRun == 0
                ? VerificationOutcome.Verified
                : VerificationOutcome.Incomplete;
        }
    }

    /// <summary>
    /// The report stored against an item whose verification was never carried
    /// out. <see cref="VerificationOutcome.Incomplete"/>, never
    /// <see cref="VerificationOutcome.Verified"/> or
    /// <see cref="VerificationOutcome.Inconsistent"/>: the checks did not
    /// contradict anything, but neither were they carried out.
    /// </summary>
    public static BatchVerificationReport NotRun(string reason) => new()
    {
        Findings = Array.Empty<BatchVerificationFinding>(),
        ItemsChecked = 0,
        Unproven = [reason],
        Ran = false
    };

    /// <summary>
    /// A short, truthful note for the store, or null. Its consistent prefix
    /// belongs only to a verification that actually ran and nothing remained
    /// unchecked. A batch that was not says what could not be checked,
    /// instead of presenting itself as a consistent one.
    /// </summary>
    public string? Summarize() => Bounded(Compose());

    /// <summary>
    /// Only the file name is used, which keeps notes short when paths are long.
    /// </summary>
    private static string Where(BatchVerificationFinding finding) =>
        string.IsNullOrEmpty(finding.SourcePath)
            ? finding.Detail
            : $"'{Path.GetFileName(finding.SourcePath)}': {finding.Detail}";

    /// <summary>
    /// A note longer than MaxNoteLength is cut rather than failed or skipped,
    /// and ends in a marker giving its full length, so the whole note still
    /// fits the limit.
    /// </summary>
    private static string? Bounded(string? note)
    {
        if (note is null || note.Length <= MaxNoteLength)
        {
            return note;
        }

        // For a 1500-character note the marker "... (1500 characters in all)" is 28 characters, so
        // 972 characters are kept. MaxNoteLength must stay longer than any marker, or the range
        // start goes negative.
        var marker = $"... ({note.Length} characters in all)";
        return note[..(MaxNoteLength - marker.Length)] + marker;
    }

    private string? Compose()
    {
        var detail = SummarizeDetail();

        // A report that did not run and found nothing is "not verified", with the first unproven
        // reason appended when there is one.
        if (!Ran && Findings.Count == 0)
        {
            return detail is null ? NotVerifiedPrefix : $"not verified: {detail}";
        }

        return Outcome switch
        {
            VerificationOutcome.Verified => detail is null ? null : $"{VerifiedPrefix}: {detail}",
            VerificationOutcome.Inconsistent => $"{InconsistentPrefix}: {detail}",
            _ => $"{NotFullyProvenPrefix}: {detail ?? "nothing could be checked"}"
        };
    }

    private string? SummarizeDetail()
    {
        // Only the first unproven reason is reported; the others are dropped from the note.
        if (!Ran && Findings.Count == 0)
        {
            return Unproven.Count > 0 ? Unproven[0] : null;
        }

        // Example: "3 item(s) checked, 2 by hash, 5 field(s) checked".
        var subject = HashesChecked > 0
            ? $"{ItemsChecked} item(s) checked, {HashesChecked} by hash"
            : $"{ItemsChecked} item(s) checked";

        if (FieldsChecked > 0)
        {
            subject += $", {FieldsChecked} field(s) checked";
        }

        if (RequiredChecksNotRun > 0)
        {
            subject += $", {RequiredChecksNotRun} required check(s) could not run";
        }

        if (IsConsistent)
        {
            // Item counts alone are not enough to say anything, so null is returned.
            if (Unproven.Count == 0 && HashesChecked == 0 && FieldsChecked == 0)
            {
                return null;
            }

            return Unproven.Count > 0
                ? $"{subject}, {Unproven.Count} not proven ({Unproven[0]})"
                : $"{subject}, 0 not proven";
        }

        // One entry per kind, in order of first appearance. Each gives the count, the kind, and
        // where the first finding of that kind was.
        var kinds = Findings
            .GroupBy(finding => finding.Kind)
            .Select(group => $"{group.Count()} {group.Key} ({Where(group.First())})")
            .ToList();

        var inconsistent = $"{subject}, {Findings.Count} disagreement(s): {string.Join(", ", kinds)}";
        // Findings from a run that never completed also state that the rest went unchecked.
        return !Ran && Unproven.Count > 0
            ? $"{inconsistent}; the rest could not be checked ({Unproven[0]})"
            : inconsistent;
    }
}
