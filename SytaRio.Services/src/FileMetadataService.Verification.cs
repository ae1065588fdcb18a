using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

public sealed partial class FileMetadataService : IFileMetadataService
{
    /// <summary>
    /// Whether a file's embedded metadata is read back after a write: the formats this service
    /// writes in place, not RAW, video or astro files.
    /// </summary>
    internal static bool CanReadBackForVerification(string filePath) =>
        !RawImageDecoder.IsRawFile(filePath)
        && !MediaFileSupport.IsVideoPath(filePath)
        && !MediaFileSupport.IsAstroPath(filePath)
        && WritableExtensions.Contains(Path.GetExtension(filePath));

    /// <summary>
    /// Reads what the file holds now, each store on its own: the IPTC block (null when the file
    /// has none), the EXIF block (null likewise) and the XMP packet, read strictly so that its
    /// caveats are reported. IPTC dates are handed on formatted, as the comparison reads them.
    /// </summary>
    internal static async Task<MetadataReadback> ReadForVerificationAsync(string filePath, CancellationToken ct)
    {
        var identity = await IdentifyEmbeddedAsync(filePath, null, ct).ConfigureAwait(false);
        var xmpState = LoadEmbeddedXmpState(identity.Xmp, strict: true);
        var exifValuesByTag = BuildExifValueMap(identity.Exif);
        var iptc = identity.Iptc is null
            ? null
            : IptcDefinitions.ToDictionary(
                definition => definition.Key,
                definition => FormatStoredIptcValue(definition, IptcValueOf(definition, identity.Iptc)),
                StringComparer.Ordinal);
        var exif = identity.Exif is null
            ? null
            : exifValuesByTag.ToDictionary(
                pair => pair.Key,
                pair => FormatStorageValue(GetExifRawValue(pair.Value)),
                StringComparer.Ordinal);
        var empty = new Dictionary<string, string>(StringComparer.Ordinal);
        return new MetadataReadback(
            xmpState.MappedIptcValues ?? empty,
            xmpState.CustomIptcValues ?? empty,
            xmpState.XmpConflicts ?? empty,
            xmpState.Caveat,
            xmpState.ExifValues,
            iptc!,
            exif!);
    }
}
