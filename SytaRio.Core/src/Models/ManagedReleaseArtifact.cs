/*
 * Describes one file held in managed storage: its original name, MIME type, size, extension,
 * SHA-256 hash, relative and full paths, optional primary preview paths, page count, and preview
 * and source states. Every property has a public setter, so callers can fill it in step by step.
 */
using SytaRio.Core.Enums;

namespace SytaRio.Core.Models;

public sealed class ManagedReleaseArtifact
{
    public string OriginalFileName
    {
        get;
        set;
    } = string.Empty;

    public string MimeType
    {
        get;
        set;
    } = "application/octet-stream";

    public long FileSizeBytes
    {
        get;
        set;
    }

    public string FileExtension
    {
        get;
        set;
    } = string.Empty;

    public string Sha256
    {
        get;
        set;
    } = string.Empty;

    public string ManagedRelativePath
    {
        get;
        set;
    } = string.Empty;

    public string ManagedFullPath
    {
        get;
        set;
    } = string.Empty;

    public string? PrimaryPreviewRelativePath
    {
        get;
        set;
    }

    public string? PrimaryPreviewFullPath
    {
        get;
        set;
    }

    /// <summary>
    /// Starts at 1, while PageCount starts at 0 until it is set.
    /// </summary>
    public int PrimaryPreviewPage
    {
        get;
        set;
    } = 1;

    public int PageCount
    {
        get;
        set;
    }

    public ReleasePreviewState PreviewState
    {
        get;
        set;
    }

    public ReleaseSourceState SourceState
    {
        get;
        set;
    }

    public bool ReusedExistingArtifact
    {
        get;
        set;
    }
}
