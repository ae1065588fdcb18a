namespace SytaRio.Core.Models;

/// <summary>One keyword/value/comment triple from a FITS primary header, in card order.</summary>
/// <param name="Keyword">Card keyword (e.g. "EXPTIME").</param>
/// <param name="Value">The card's value.</param>
/// <param name="Comment">The card's comment text.</param>
public sealed record AstroHeaderEntry(string Keyword, string Value, string Comment);
