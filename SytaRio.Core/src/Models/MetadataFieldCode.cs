/*
 * Describes one search field code as an immutable record and replaces the record's generated
 * equality so that the source list and alias arrays are compared by content instead of by
 * reference. Equals checks the scalar fields first, then the sources in order, then the aliases
 * through AliasesEqual. GetHashCode hashes a subset of those fields, so equal instances still
 * share a hash.
 */
namespace SytaRio.Core.Models;

/// <summary>
/// Describes one search DSL field code, where its values come from and how it is compared.
/// </summary>
public sealed record MetadataFieldCode
{
    public required string Code { get; init; }
    public required MetadataFieldTier Tier { get; init; }
    public required SearchFieldValueKind ValueKind { get; init; }
    public required IReadOnlyList<MetadataFieldTagSource> Sources { get; init; }
    public MetadataFieldSection? QualifiedSection { get; init; }
    public string? IndexColumn { get; init; }
    public string? FtsColumn { get; init; }
    public required SearchComparison DefaultComparison { get; init; }
    public required string ValueHint { get; init; }
    public IReadOnlyDictionary<string, string[]>? ValueAliases { get; init; }
    /// <summary>
    /// Only the CatalogJson tier counts as not indexed; every other tier reports true.
    /// </summary>
    public bool IsIndexed => Tier != MetadataFieldTier.CatalogJson;

    /// <summary>
    /// Value equality that compares the source list and the alias arrays element by element.
    /// </summary>
    public bool Equals(MetadataFieldCode? other)
    {
        if (other is null
            || !string.Equals(Code, other.Code, StringComparison.Ordinal)
            || Tier != other.Tier
            || ValueKind != other.ValueKind
            || QualifiedSection != other.QualifiedSection
            || DefaultComparison != other.DefaultComparison
            || !string.Equals(IndexColumn, other.IndexColumn, StringComparison.Ordinal)
            || !string.Equals(FtsColumn, other.FtsColumn, StringComparison.Ordinal)
            || !string.Equals(ValueHint, other.ValueHint, StringComparison.Ordinal)
            || !Sources.SequenceEqual(other.Sources)
            || !AliasesEqual(ValueAliases, other.ValueAliases))
        {
            return false;
        }

        return true;
    }

    private static bool AliasesEqual(
        IReadOnlyDictionary<string, string[]>? left,
        IReadOnlyDictionary<string, string[]>? right)
    {
        // The same instance, or both null, counts as equal; exactly one null or a different key
        // count counts as unequal.
        if (ReferenceEquals(left, right))
        {
            return true;
        }
        if (left is null || right is null || left.Count != right.Count)
        {
            return false;
        }

        foreach (var (alias, canonicalValues) in left)
        {
            // Keys are looked up through the right dictionary's own comparer. Values must match in
            // length and order, ignoring case, so ["RAW"] equals ["raw"] but ["a","b"] does not
            // equal ["b","a"].
            if (!right.TryGetValue(alias, out var otherValues)
                || !canonicalValues.AsSpan().SequenceEqual(otherValues, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Code, StringComparer.Ordinal);
        hash.Add(Tier);
        hash.Add(ValueKind);
        hash.Add(QualifiedSection);
        hash.Add(DefaultComparison);
        // Only the alias count is hashed, and IndexColumn, FtsColumn and ValueHint are left out.
        // Alias values compare ignoring case, so hashing their text could give equal instances
        // different hashes.
        hash.Add(ValueAliases?.Count ?? 0);
        foreach (var source in Sources)
        {
            hash.Add(source);
        }
        return hash.ToHashCode();
    }
}
