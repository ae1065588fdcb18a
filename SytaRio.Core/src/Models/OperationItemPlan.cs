/*
 * Immutable description of one planned change, identified by a required ChangeKind string; every
 * other property is optional and stays null unless set in the initializer.
 */
namespace SytaRio.Core.Models;

public sealed record OperationItemPlan
{
    public required string ChangeKind { get; init; }

    public Guid? FileId { get; init; }

    public string? CatalogRoot { get; init; }

    public string? RelativePath { get; init; }

    public string? SourcePath { get; init; }

    public string? TargetPath { get; init; }

    public string? FieldSection { get; init; }

    public string? FieldKey { get; init; }

    public string? OldValue { get; init; }

    public string? NewValue { get; init; }

    public string? NewValueSha256 { get; init; }
}
