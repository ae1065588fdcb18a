/*
 * Search modes; Similarity is an alias of Similar, not a third mode.
 */
namespace SytaRio.Core.Models;

public enum DuplicateImageSearchMode
{
    Exact,
    Similar,
    Similarity = Similar,
}
