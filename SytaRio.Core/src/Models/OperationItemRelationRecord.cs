/*
 * Record tying an operation item's Guid to a table name, row key and value hash.
 */
namespace SytaRio.Core.Models;

public sealed class OperationItemRelationRecord
{
    public Guid ItemId { get; init; }
    public string TableName { get; init; } = string.Empty;
    public string RowKey { get; init; } = string.Empty;
    public string ValueHash { get; init; } = string.Empty;
}
