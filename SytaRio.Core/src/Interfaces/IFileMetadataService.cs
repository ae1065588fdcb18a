using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

/// <summary>
/// ReadColorProfileFieldAsync returns null unless overridden. Null can therefore mean either no
/// profile or no support.
/// </summary>
public interface IFileMetadataService
{
    Task<FileMetadataDocument> LoadAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Reads only the pixel dimensions of an image, without extracting the full metadata
    /// document. Returns null when the file is missing or its dimensions cannot be read.
    /// </summary>
    Task<(int Width, int Height)?> GetImageDimensionsAsync(string filePath, CancellationToken ct = default);

    Task<FileMetadataStorageSnapshot> GetStorageSnapshotAsync(string filePath, CancellationToken ct = default);
    /// <summary>
    /// These overloads take bytes the caller has already read, so the file need not be read twice.
    /// </summary>
    Task<FileMetadataStorageSnapshot> GetStorageSnapshotAsync(string filePath, byte[] fileBytes, CancellationToken ct = default);
    Task<FileMetadataStorageSnapshot> GetStorageSnapshotAsync(
        string filePath,
        byte[] fileBytes,
        byte[] previewBytes,
        CancellationToken ct = default);
    /// <summary>
    /// Each JSON part may be null. Sections limits what is built and defaults to All.
    /// </summary>
    FileMetadataDocument CreateDocumentFromStorage(
        string filePath,
        string? exifJson,
        string? iptcJson,
        string? appMetadataJson,
        string? indexedAt = null,
        FileMetadataSections sections = FileMetadataSections.All);
    FileMetadataStorageSnapshot CreateStorageSnapshotFromDocument(FileMetadataDocument document);
    /// <summary>
    /// It takes the same three JSON parts as CreateDocumentFromStorage, so a hash and a document
    /// can come from one stored row. Any part may be null.
    /// </summary>
    /// <summary>
    /// A document for the file built from its path alone, without reading the file.
    /// </summary>
    FileMetadataDocument CreateDocument(string filePath)
        => CreateDocumentFromStorage(filePath, null, null, null);

    /// <summary>
    /// Reads the file's metadata from the file itself (the catalogue's fallback when it has no row).
    /// </summary>
    Task<FileMetadataDocument> GetFileMetadataAsync(string filePath, FileMetadataSections sections, CancellationToken ct = default)
        => LoadAsync(filePath, ct);

    string ComputeStorageHash(string? exifJson, string? iptcJson, string? appMetadataJson);
    Task<FileMetadataField> UpdateFieldAsync(string filePath, FileMetadataField field, string newValue, CancellationToken ct = default);
    Task<IReadOnlyList<FileMetadataField>> UpdateFieldsAsync(string filePath, IReadOnlyList<FileMetadataFieldUpdate> updates, CancellationToken ct = default);

    /// <summary>
    /// Reads the embedded color profile of the file.
    /// </summary>
    /// <remarks>The default implementation returns null.</remarks>
    Task<FileMetadataField?> ReadColorProfileFieldAsync(string filePath, CancellationToken ct = default) => Task.FromResult<FileMetadataField?>(null);
}
