/*
 * Value holding two session indexes and whether their frame width and height are swapped.
 */
namespace SytaRio.Astro;

public readonly record struct AstroFieldCandidate(
    int First,
    int Second,
    bool Turned
);
