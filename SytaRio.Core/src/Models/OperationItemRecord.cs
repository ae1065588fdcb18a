/*
 * Holds one immutable entry for a single item in an operation: its identifiers, paths, a change
 * kind, optional field-level old and new values, and a status. As a sealed record with init-only
 * properties, it compares by value and changes only through copying with a with expression.
 */
namespace SytaRio.Core.Models;

public sealed record OperationItemRecord
{
    public required Guid ItemId
    {
        get;
        init;
    }

    public required Guid OperationId
    {
        get;
        init;
    }

    public Guid? FileId
    {
        get;
        init;
    }

    public string? CatalogRoot
    {
        get;
        init;
    }

    public string? RelativePath
    {
        get;
        init;
    }

    public string? SourcePath
    {
        get;
        init;
    }

    public string? TargetPath
    {
        get;
        init;
    }

    public string? PlannedTargetPath
    {
        get;
        init;
    }

    /// <summary>
    /// Unlike Status, this is a free string rather than an enum, so any value compiles.
    /// </summary>
    public required string ChangeKind
    {
        get;
        init;
    }

    public string? FieldSection
    {
        get;
        init;
    }

    public string? FieldKey
    {
        get;
        init;
    }

    public string? OldValue
    {
        get;
        init;
    }

    public string? NewValue
    {
        get;
        init;
    }

    public bool OldValueTruncated
    {
        get;
        init;
    }

    public bool NewValueTruncated
    {
        get;
        init;
    }

    /// <summary>
    /// These are plain strings; the record neither computes nor checks them against OldValue or
    /// NewValue.
    /// </summary>
    public string? OldValueSha256
    {
        get;
        init;
    }

    public string? NewValueSha256
    {
        get;
        init;
    }

    public Guid? VersionReference
    {
        get;
        init;
    }

    /// <summary>
    /// Along with ItemId, OperationId and ChangeKind, this is required, so an initializer that
    /// omits it fails to compile.
    /// </summary>
    public required OperationItemStatus Status
    {
        get;
        init;
    }

    public string? ErrorMessage
    {
        get;
        init;
    }
}
