/*
 * Holds one history entry as six plain strings in an immutable record.
 */
namespace SytaRio.App.Avalonia.Views;

/// <summary>
/// Positional record: equality compares all six strings by value.
/// </summary>
public sealed record OperationHistoryRow(
    string When,
    string Operation,
    string Files,
    string Status,
    string Undo,
    string VerificationNote);
