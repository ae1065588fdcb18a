namespace SytaRio.Astro.Fits;

/// <summary>
/// A single 80-character FITS header card, with its position in the header.
///
/// Cards are never edited or reordered: the header is carried around as the raw cards it was
/// read from.
/// </summary>
public sealed record FitsCard
{
    /// <summary>
    /// The 80 characters, right as they appeared on disk (keyword, '= ', value, '/' comment)
    /// with trailing blanks trimmed.
    /// </summary>
    public required string Raw { get; init; }

    /// <summary>
    /// The card's keyword, normalised to uppercase ASCII (FITS keywords are case-insensitive).
    ///
    /// Empty for blank and COMMENT/HISTORY cards, which have no <c>= </c> indicator.
    /// </summary>
    public required string Keyword { get; init; }

    /// <summary>
    /// The raw value text: everything between the value indicator and the comment, with
    /// trailing blanks trimmed. <c>null</c> for cards that do not carry a value.
    /// </summary>
    public string? RawValue { get; init; }

    /// <summary>
    /// The comment after the value's <c>/</c> separator, if the card has one.
    /// </summary>
    public string? Comment { get; init; }

    /// <summary>
    /// Which structural role this card plays in the header.
    /// </summary>
    public required FitsCardKind Kind { get; init; }

    /// <summary>
    /// The card's zero-based position within the whole header (not just a 2880-byte record).
    /// </summary>
    public required int Index { get; init; }

    /// <summary>
    /// <c>true</c> when the keyword used the HIERARCH convention to carry keywords longer than
    /// 8 characters, e.g. <c>HIERARCH ESO DET CHIP TEMP = -110</c>.
    /// </summary>
    public bool IsHierarch { get; init; }

    /// <summary>
    /// <c>true</c> for cards that carry an actual value (keyword [+ '= '] + value).
    /// </summary>
    public bool HasValue => Kind == FitsCardKind.Value;

    /// <summary>
    /// Replaces the record's default property listing, so a card prints as its header text alone.
    /// </summary>
    public override string ToString() => Raw.TrimEnd();
}
