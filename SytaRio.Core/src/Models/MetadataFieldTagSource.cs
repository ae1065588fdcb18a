namespace SytaRio.Core.Models;

/// <summary>
///     Metadata section and tag key identifying a tag; keys compare case-insensitively.
/// </summary>
public sealed record MetadataFieldTagSource(MetadataFieldSection Section, string TagKey)
{
    public bool Equals(MetadataFieldTagSource? other)
    {
        return other is not null
               && Section == other.Section
               && string.Equals(TagKey, other.TagKey, StringComparison.OrdinalIgnoreCase);
    }

    public override int GetHashCode()
    {
        // Upper-casing the key keeps hashes equal for keys that Equals treats as equal, such as
        // "Make" and "MAKE".
        return HashCode.Combine(Section, TagKey.ToUpperInvariant());
    }
}
