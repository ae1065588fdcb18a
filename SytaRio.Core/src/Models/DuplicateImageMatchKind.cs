/*
 * Match kinds; ExactCopy aliases Exact, which is zero and the default.
 */
namespace SytaRio.Core.Models;

public enum DuplicateImageMatchKind
{
    Exact,
    SimilarPreview,
    Similar,
    ExactCopy = Exact,
}
