/*
 * Positional, value-compared record; file path, expected and actual may be null.
 */
namespace SytaRio.Core.Models;

public sealed record TimelapseIssue(
    TimelapseIssueKind Kind,
    bool Blocking,
    string? FilePath,
    string? Expected,
    string? Actual);
