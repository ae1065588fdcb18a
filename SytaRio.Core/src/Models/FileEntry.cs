/*
 * Describes one indexed image file in a catalog. Identity, path, size, dates and type are fixed at
 * creation, while dimensions, checksum, date taken, thumbnail, parent and user flags stay
 * settable. It also holds string-keyed property and tag maps, and computed display strings for
 * extension, resolution and size.
 */
using System.Diagnostics.CodeAnalysis;
using SytaRio.Core.Enums;

namespace SytaRio.Core.Models;

public sealed class FileEntry
{
    public required Guid Id { get; init; }
    public required Guid CatalogId { get; init; }
    public required string FileName { get; init; }
    public required string RelativePath { get; init; }
    public required string FullPath { get; init; }
    public required long FileSizeBytes { get; init; }
    public required DateTime CreatedAt { get; init; }
    public required DateTime ModifiedAt { get; init; }
    public required ImageFileType FileType { get; init; }
    public int Width { get; set; }
    public int Height { get; set; }
    public long? Crc32 { get; set; }
    public DateTime? DateTaken { get; set; }
    public DateTime IndexedAt { get; set; }
    public string? ThumbnailPath { get; set; }
    public Guid? ParentFolderId { get; set; }

    public int Rating { get; set; }
    public bool IsFavorite { get; set; }
    public bool IsHidden { get; set; }
    public bool IsReadOnly { get; set; }

    public Dictionary<string, string> ExtendedProperties { get; init; } = [];

    public Dictionary<string, string> Tags { get; init; } = [];

    // Computed properties
    public string Extension => Path.GetExtension(FileName).ToLowerInvariant();

    /// <summary>
    /// Both sides must be positive, so 0 by 600 gives Unknown.
    /// </summary>
    public string Resolution => (Width > 0 && Height > 0)
        ? $"{Width}×{Height}"
        : "Unknown";

    /// <summary>
    /// Thresholds are powers of 1024. For example, 1536 bytes gives 1.5 KB, and 1610612736 bytes,
    /// at 1 GiB or more, uses two decimals and gives 1.50 GB.
    /// </summary>
    public string FormattedSize => FileSizeBytes switch
    {
        < 1024 => $"{FileSizeBytes} B",
        < 1024 * 1024 => $"{FileSizeBytes / 1024.0:F1} KB",
        < 1024 * 1024 * 1024 => $"{FileSizeBytes / (1024.0 * 1024):F1} MB",
        _ => $"{FileSizeBytes / (1024.0 * 1024 * 1024):F2} GB",
    };
}
