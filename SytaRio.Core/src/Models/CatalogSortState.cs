/*
 * Describes catalog sorting: the field, the direction, whether sorting is active (true by
 * default), and an optional applied field.
 */
namespace SytaRio.Core.Models;

public sealed class CatalogSortState
{
    public bool IsActive { get; init; } = true;

    public required string SortField { get; init; }

    public required bool IsDescending { get; init; }

    public string? AppliedSortField { get; init; }
}
