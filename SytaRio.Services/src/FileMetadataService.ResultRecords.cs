using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using SytaRio.Core;
using SytaRio.Core.Interfaces;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Metadata;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging.Metadata.Profiles.Iptc;
using SytaRio.Services.Imaging.Metadata.Profiles.Xmp;
using SkiaSharp;

namespace SytaRio.Services;

public sealed partial class FileMetadataService : IFileMetadataService
{
#if SYTARIO_SUPERSEDED_DEFINITION_TABLES
    // An older copy of EmbeddedXmpState; FileMetadataService.Records.cs holds the current one.
    private sealed partial record EmbeddedXmpState(
        IReadOnlyDictionary<string, string> ExifValues,
        IReadOnlyDictionary<string, string> IptcValues,
        IReadOnlyDictionary<string, string> MappedIptcValues,
        IReadOnlyDictionary<string, string> CustomIptcValues,
        IReadOnlyDictionary<string, string> XmpConflicts,
        string? Caveat);
#endif

    /// <summary>
    /// Record equality compares Section, Key and the flag together.
    /// </summary>
    private sealed record AliasMember(string Section, string Key, bool OnlyWhenPresent = false);

    /// <summary>
    /// Being a readonly record struct, it is copied by value, and default(EmbeddedIdentity) has
    /// zero width, height and bit depth with null profiles, so a zero size may also mean an unset
    /// value.
    /// </summary>
    private readonly record struct EmbeddedIdentity(int Width, int Height, int BitsPerPixel,
                                                    ExifProfile? Exif, IptcProfile? Iptc, XmpProfile? Xmp,
                                                    string? ColorProfile = null);

    /// <summary>
    /// Value is held as text, with its type named separately in ValueTypeName; Section and
    /// GroupName stay null unless given.
    /// </summary>
    private sealed record class MetadataJsonField(string TagKey, string DisplayName, string Value,
                                                  string ValueTypeName, string? Section = null, string? GroupName = null);

    internal sealed partial record MetadataReadback(
        IReadOnlyDictionary<string, string> XmpIptcMapped,
        IReadOnlyDictionary<string, string> XmpIptcCustom,
        IReadOnlyDictionary<string, string> XmpIptcConflicts,
        string? XmpCaveat,
        IReadOnlyDictionary<string, string> XmpExif,
        IReadOnlyDictionary<string, string> Iptc,
        IReadOnlyDictionary<string, string> Exif);

}
