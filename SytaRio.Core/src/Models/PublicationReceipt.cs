/*
 * Describes a published file by its path, SHA-256, size and modification time, plus any hash
 * observed at the target beforehand.
 */
namespace SytaRio.Core.Models;

public sealed record PublicationReceipt
{
    public required string PublishedPath { get; init; }
    public required string PublishedSha256 { get; init; }
    public required long PublishedSize { get; init; }
    public required DateTime PublishedModifiedAtUtc { get; init; }
    public string? ObservedTargetSha256 { get; init; }
    /// <summary>
    /// True only when no earlier target hash was recorded and RemovedTheFile is false. A removal
    /// with a null hash gives false.
    /// </summary>
    public bool CreatedTheFile => ObservedTargetSha256 is null && !RemovedTheFile;
    public bool RemovedTheFile { get; init; }
}
