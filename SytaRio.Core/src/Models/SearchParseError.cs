/*
 * Holds one parse problem's kind, an offset-and-length span and optional text.
 */
namespace SytaRio.Core.Models;

public sealed record SearchParseError
{
    public required SearchParseErrorKind Kind { get; init; }
    public required int Offset { get; init; }
    public required int Length { get; init; }
    public string? Text { get; init; }
}
