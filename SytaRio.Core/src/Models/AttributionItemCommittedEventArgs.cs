/*
 * Event data for one committed attribution item: its job, item and file, the resulting status and
 * kind, and whether an AI draft or AI error is stored.
 */
namespace SytaRio.Core.Models;

using System.Text.Json.Serialization;

public sealed class AttributionItemCommittedEventArgs : EventArgs
{
    public required Guid JobId { get; init; }
    public required Guid ItemId { get; init; }
    public required string FilePath { get; init; }
    public required AttributionItemStatus Status { get; init; }
    public required AttributionItemCommittedKind Kind { get; init; }
    public required bool HasStoredAiDraft { get; init; }
    public required bool HasStoredAiError { get; init; }
}
