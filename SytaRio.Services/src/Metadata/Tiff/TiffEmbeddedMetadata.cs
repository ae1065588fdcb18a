using System.Collections.Generic;

namespace SytaRio.Services.Metadata.Tiff;

/// <summary>
/// The metadata a TIFF file carries, exactly as it is stored: JPEG's reader and writer
/// work on these blocks, so the conversion out of and into TIFF stays in the TIFF branch.
/// </summary>
/// <remarks>
/// The TYPES travel with the payloads: a synonym conversion copies a block's type when
/// it adopts it, because writing a block back under a different type is not the same
/// block being written back. <see cref="StoresBeyondIfd0"/> is the promise the copier
/// makes and the writer checks: every directory but IFD0 is dropped on the way out, so
/// a block hiding anywhere else must not arrive as though it had been kept.
/// </remarks>
public sealed record TiffEmbeddedMetadata(
    TiffByteOrder ByteOrder,
    bool IsBigTiff,
    byte[]? ExifBlock,
    byte[]? IptcIim,
    byte[]? Xmp,
    byte[]? PhotoshopIrb)
{
    /// <summary>True when a metadata block was found anywhere but IFD0.</summary>
    public bool StoresBeyondIfd0 { get; init; }

    /// <summary>The TIFF type the XMP block was stored under, None when no XMP was read.</summary>
    public TiffDataType? XmpType { get; init; }

    /// <summary>The TIFF type the IPTC-NAA record was stored under, None when no block was kept.</summary>
    public TiffDataType? IptcType { get; init; }

    /// <summary>True when the IPTC-NAA record comes from its own tag, False when only from 8BIM resource 1028.</summary>
    public bool IptcInTag { get; init; }

    /// <summary>The TIFF type the Photoshop block was stored under, None when no block was kept.</summary>
    public TiffDataType? PhotoshopType { get; init; }

    /// <summary>False when the Photoshop directory structure did not parse and the block is bytes to keep, nothing more.</summary>
    public bool PhotoshopIrbComplete { get; init; } = true;

    /// <summary>The tags left out of the EXIF block because their value could not be kept.</summary>
    public IReadOnlySet<ushort> OmittedTags { get; init; } = new HashSet<ushort>();

    /// <summary>
    /// A file with no metadata: all four blocks are null, every type is null, StoresBeyondIfd0 is
    /// false, OmittedTags is empty and PhotoshopIrbComplete keeps its default of true, so an empty
    /// result never reads as a damaged Photoshop block. The byte order and the BigTIFF flag still
    /// describe the container the file came from.
    /// </summary>
    public static TiffEmbeddedMetadata Empty(TiffByteOrder order, bool bigTiff) =>
        new(order, bigTiff, null, null, null, null);
}
