namespace SytaRio.Core.Models;

/// <summary>
/// An audit of which grouping keys were folded into a session's key by a manual merge.
/// </summary>
public sealed record AstroSessionMerge(
    string MergedKey,
    IReadOnlyList<string> MemberKeys)
{
    /// <summary>
    /// The format for a set of grouping keys: non-blank keys are trimmed, de-duplicated,
    /// ordered ordinally and joined with " + " behind "joined="; empty when no key remains.
    /// </summary>
    public static string KeyFor(IEnumerable<string> memberKeys) =>
        // Trim first so de-duplication and the emptiness check act on the canonical text.
        string.Join(" + ", (memberKeys ?? throw new ArgumentNullException(nameof(memberKeys)))
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(k => k.Trim())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(k => k, StringComparer.Ordinal)) is string joined && joined.Length > 0
            ? "joined=" + joined
            : string.Empty;
}
