namespace SytaRio.Core.Models;

public enum DuplicateImageMatchKind
{
    Exact,
    ExactCopy,
    SimilarPreview,
    Similar,
}
