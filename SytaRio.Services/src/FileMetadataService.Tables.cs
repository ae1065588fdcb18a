/*
 * Holds the static lookup tables shared by the rest of the partial FileMetadataService. These are
 * the JPEG and Photoshop segment markers, the XMP namespaces and element names, the IPTC field
 * catalogue with byte limits, the EXIF sets for editing, mapping and display, the groups that
 * alias IPTC keys to EXIF tags, and the date shapes that are accepted. Every member is static
 * readonly, so each is built once when the type is first touched. Within this part, initializers
 * run in textual order. Many keys appear in several tables, so adding or renaming a field usually
 * means editing more than one set. readonly fixes only the reference, so the contents of these
 * collections can still be changed.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.Text.Json;
using System.Xml.Linq;
using System.Security.Cryptography;
using SytaRio.Core.Interfaces;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.MetadataBlocks;
using SytaRio.Services.Imaging.Metadata;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging.Metadata.Profiles.Iptc;

namespace SytaRio.Services
{
    public sealed partial class FileMetadataService : IFileMetadataService
    {
        /// <summary>
        /// Serializer settings for metadata JSON. With WhenWritingNull, a property that holds null
        /// is left out of the output entirely, rather than written as "key": null.
        /// </summary>
        private static readonly JsonSerializerOptions MetadataJsonOptions = new()
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };
        private static readonly byte[] PhotoshopApp13Header = JpegWrittenSegments.PhotoshopApp13Header;

        /// <summary>
        /// Four-byte marker of a Photoshop image resource block. It is kept as a raw byte array so
        /// it can be compared span-wise against segment data.
        /// </summary>
        private static readonly byte[] PhotoshopResourceSignature =
        {
            0x38, 0x42, 0x49, 0x4D
        };

        private static readonly byte[] XmpApp1Header = JpegWrittenSegments.XmpApp1Header;
        private static readonly byte[] ExifApp1Header = JpegWrittenSegments.ExifApp1Header;

        /// <summary>
        /// Zero-length name for a Photoshop image resource: a length byte of zero plus one pad
        /// byte. The pad keeps the name field at an even length, as the resource layout requires.
        /// </summary>
        private static readonly byte[] EmptyPhotoshopResourceName =
        {
            0x00,
            0x00
        };
        /// <summary>
        /// XMP and RDF namespaces used to build and match element and attribute names. XName
        /// equality compares namespace plus local name, so each URI must match the packet's
        /// declaration exactly.
        /// </summary>
        private static readonly XNamespace XmpMetaNamespace = "adobe:ns:meta/";
        private static readonly XNamespace RdfNamespace = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
        private static readonly XNamespace DcNamespace = "http://purl.org/dc/elements/1.1/";
        private static readonly XNamespace PhotoshopNamespace = "http://ns.adobe.com/photoshop/1.0/";
        private static readonly XNamespace XmpNamespace = "http://ns.adobe.com/xap/1.0/";
        private static readonly XNamespace TiffNamespace = "http://ns.adobe.com/tiff/1.0/";
        private static readonly XNamespace ExifNamespace = "http://ns.adobe.com/exif/1.0/";
        private static readonly XNamespace IptcCoreNamespace = "http://iptc.org/std/Iptc4xmpCore/1.0/xmlns/";
        /// <summary>
        /// The reserved xml prefix namespace; XmlLangName built from it matches xml:lang attributes
        /// on language alternatives.
        /// </summary>
        private static readonly XNamespace XmlNamespace = "http://www.w3.org/XML/1998/namespace";
        /// <summary>
        /// App-specific namespace holding the ExifJson and IptcJson elements, which carry the
        /// JSON-serialized EXIF and IPTC data inside an XMP packet.
        /// </summary>
        private static readonly XNamespace SytaRioXmpNamespace = "https://sytario.app/ns/1.0/";
        /// <summary>
        /// Precomputed RDF container and list-item names. These must stay below RdfNamespace,
        /// because a static initializer that ran first would read a null namespace.
        /// </summary>
        private static readonly XName RdfAltName = RdfNamespace + "Alt";
        private static readonly XName RdfBagName = RdfNamespace + "Bag";
        private static readonly XName RdfSeqName = RdfNamespace + "Seq";
        private static readonly XName RdfListItemName = RdfNamespace + "li";
        private static readonly XName XmlLangName = XmlNamespace + "lang";
        private static readonly XName SytaRioExifJsonName = SytaRioXmpNamespace + "ExifJson";
        private static readonly XName SytaRioIptcJsonName = SytaRioXmpNamespace + "IptcJson";
        /// <summary>
        /// Shared raster configuration created once by CreateMetadataProcessingConfiguration. This
        /// must be declared before MetadataDecoderOptions, which reads it during its own
        /// initialization. Any static field that the factory reads from another part of this
        /// partial class has no guaranteed initialization order relative to this one.
        /// </summary>
        private static readonly RasterConfiguration MetadataProcessingConfiguration = CreateMetadataProcessingConfiguration();
        /// <summary>
        /// Decode options used when loading images for metadata work. ColorProfileHandling.Preserve
        /// asks the decoder to keep the embedded color profile instead of converting it away.
        /// </summary>
        private static readonly ImageDecodeOptions MetadataDecoderOptions = new()
        {
            RasterConfiguration = MetadataProcessingConfiguration,
            ColorProfileHandling = ColorProfileHandling.Preserve
        };

        /// <summary>
        /// File extensions accepted for writing. Matching ignores case and includes the dot, so
        /// ".JPG" is found but "jpg" is not.
        /// </summary>
        private static readonly HashSet<string> WritableExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg", ".jpeg", ".tif", ".tiff", ".png", ".webp", ".gif"
        };

        /// <summary>
        /// IPTC field catalogue with thirty entries. Each gives a key, a label, a group, a boolean,
        /// and any trailing IptcTag values. CreatedDateTime and ReleaseDateTime each list two tags,
        /// a date and a time. The three Contact entries list no tag at all, so they contribute
        /// nothing to NormalizedIptcTags. Labels repeat across groups ("City" appears under both
        /// Contact and Image), so the key, not the label, identifies a field.
        /// </summary>
        private static readonly IReadOnlyList<IptcFieldDefinition> IptcDefinitions =
        [
            new("Name", "Title", "Content", true, IptcTag.Name),
            new("Headline", "Headline", "Content", true, IptcTag.Headline),
            new("Caption", "Description", "Content", true, IptcTag.Caption),
            new("CaptionWriter", "Description Writer", "Content", true, IptcTag.CaptionWriter),
            new("Keywords", "Keywords", "Content", true, IptcTag.Keywords),
            new("SubjectReference", "IPTC Subject Code", "Content", true, IptcTag.SubjectReference),
            new("Category", "Category", "Content", true, IptcTag.Category),
            new("SupplementalCategories", "Supplemental Categories", "Content", true, IptcTag.SupplementalCategories),
            new("Byline", "Creator", "Contact", true, IptcTag.Byline),
            new("BylineTitle", "Job Title", "Contact", true, IptcTag.BylineTitle),
            new("ContactCity", "City", "Contact", true),
            new("ContactProvinceState", "State/Province", "Contact", true),
            new("ContactCountry", "Country", "Contact", true),
            new("CopyrightNotice", "Copyright Notice", "Copyright", true, IptcTag.CopyrightNotice),
            new("CreatedDateTime", "Date Created", "Image", true, IptcTag.CreatedDate, IptcTag.CreatedTime),
            new("SubLocation", "Location", "Image", true, IptcTag.SubLocation),
            new("ImageCity", "City", "Image", true, IptcTag.City),
            new("ImageProvinceState", "State/Province", "Image", true, IptcTag.ProvinceState),
            new("ImageCountry", "Country", "Image", true, IptcTag.Country),
            new("CountryCode", "Country Code", "Image", true, IptcTag.CountryCode),
            new("OriginalTransmissionReference", "Job Identifier", "Status", true, IptcTag.OriginalTransmissionReference),
            new("SpecialInstructions", "Instructions", "Status", true, IptcTag.SpecialInstructions),
            new("Source", "Source", "Status", true, IptcTag.Source),
            new("Credit", "Credit Line", "Status", true, IptcTag.Credit),
            new("Urgency", "Urgency", "Status", true, IptcTag.Urgency),
            new("ReleaseDateTime", "Release Date/Time", "Status", true, IptcTag.ReleaseDate, IptcTag.ReleaseTime),
            new("EditStatus", "Edit Status", "Status", true, IptcTag.EditStatus),
            new("ObjectCycle", "Object Cycle", "Status", true, IptcTag.ObjectCycle),
            new("FixtureIdentifier", "Fixture Identifier", "Status", true, IptcTag.FixtureIdentifier),
            new("OriginatingProgram", "Originating Program", "Status", true, IptcTag.OriginatingProgram)
        ];

        /// <summary>
        /// EXIF tag names that may be edited, compared ordinally and case-sensitively. Of these,
        /// the XP tags, ImageHistory and the three OffsetTime tags have no entry in
        /// ExifDisplayNames.
        /// </summary>
        private static readonly HashSet<string> EditableExifTags = new(StringComparer.Ordinal)
        {
            "ImageDescription",
            "Artist",
            "Copyright",
            "XPTitle",
            "XPComment",
            "XPAuthor",
            "XPKeywords",
            "XPSubject",
            "UserComment",
            "DateTime",
            "DateTimeOriginal",
            "DateTimeDigitized",
            "OffsetTime",
            "OffsetTimeOriginal",
            "OffsetTimeDigitized",
            "OwnerName",
            "ImageHistory",
            "ImageUniqueID",
            "GPSLatitudeRef",
            "GPSLatitude",
            "GPSLongitudeRef",
            "GPSLongitude",
            "GPSAltitudeRef",
            "GPSAltitude",
            "GPSMapDatum",
            "GPSDateStamp",
            "GPSTimestamp"
        };

        /// <summary>
        /// Union of every tag listed in IptcDefinitions, with duplicates merged by the HashSet. It
        /// must stay below IptcDefinitions: if moved above, it would run against a null list and
        /// the type initializer would throw.
        /// </summary>
        private static readonly HashSet<IptcTag> NormalizedIptcTags = [.. IptcDefinitions.SelectMany(static definition => definition.Tags)];
        /// <summary>
        /// Keys of the definitions whose IsEditable is set, using ordinal comparison. Like
        /// NormalizedIptcTags, it depends on IptcDefinitions being initialized first.
        /// </summary>
        private static readonly HashSet<string> RawEditableIptcKeys = IptcDefinitions
            .Where(static definition => definition.IsEditable)
            .Select(static definition => definition.Key)
            .ToHashSet(StringComparer.Ordinal);
        /// <summary>
        /// Separate set with the same names as EditableExifTags, built with the default string
        /// comparer, which is ordinal. Changes to one instance do not reach the other.
        /// </summary>
        private static readonly HashSet<string> RawEditableExifKeys = [.. EditableExifTags];
        /// <summary>
        /// The 24 IPTC keys in this set cover the catalogue except SubjectReference, the three
        /// Contact keys, ReleaseDateTime and ObjectCycle. Compare XmpMappedIptcKeys, which adds the
        /// contact keys but lacks EditStatus, FixtureIdentifier and OriginatingProgram.
        /// </summary>
        private static readonly HashSet<string> RawStandardMappedIptcKeys = new(StringComparer.Ordinal)
        {
            "Name",
            "Caption",
            "Headline",
            "CaptionWriter",
            "Keywords",
            "SupplementalCategories",
            "Byline",
            "BylineTitle",
            "CopyrightNotice",
            "CreatedDateTime",
            "SubLocation",
            "ImageCity",
            "ImageProvinceState",
            "ImageCountry",
            "CountryCode",
            "OriginalTransmissionReference",
            "Source",
            "Credit",
            "SpecialInstructions",
            "Category",
            "Urgency",
            "EditStatus",
            "FixtureIdentifier",
            "OriginatingProgram"
        };
        /// <summary>
        /// Twelve EXIF names. Software is here but not in EditableExifTags.
        /// ExifFieldsAPacketCarries holds the same twelve names, so the two sets need to be edited
        /// together.
        /// </summary>
        private static readonly HashSet<string> RawStandardMappedExifKeys = new(StringComparer.Ordinal)
        {
            "ImageDescription",
            "Artist",
            "Copyright",
            "UserComment",
            "DateTimeOriginal",
            "DateTime",
            "Software",
            "XPTitle",
            "XPComment",
            "XPAuthor",
            "XPKeywords",
            "XPSubject"
        };
        /// <summary>
        /// Maximum length per IPTC key, for the keys that have one. SubjectReference,
        /// CreatedDateTime, ReleaseDateTime and ObjectCycle have no entry, so a lookup for them
        /// finds nothing. Urgency is capped at 1 and Category and CountryCode at 3, so a
        /// four-character value for CountryCode exceeds its limit.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, int> IptcLegacyByteLimits = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["Name"] = 64,
            ["Caption"] = 2000,
            ["Headline"] = 256,
            ["CaptionWriter"] = 32,
            ["Keywords"] = 64,
            ["Category"] = 3,
            ["SupplementalCategories"] = 32,
            ["Byline"] = 32,
            ["BylineTitle"] = 32,
            ["ContactCity"] = 32,
            ["ContactProvinceState"] = 32,
            ["ContactCountry"] = 64,
            ["CopyrightNotice"] = 128,
            ["SubLocation"] = 32,
            ["ImageCity"] = 32,
            ["ImageProvinceState"] = 32,
            ["ImageCountry"] = 64,
            ["CountryCode"] = 3,
            ["OriginalTransmissionReference"] = 32,
            ["SpecialInstructions"] = 256,
            ["Source"] = 32,
            ["Credit"] = 32,
            ["Urgency"] = 1,
            ["EditStatus"] = 64,
            ["FixtureIdentifier"] = 32,
            ["OriginatingProgram"] = 32
        };
        /// <summary>
        /// Shared empty string map with ordinal keys. Through the IReadOnlyDictionary type, callers
        /// have no way to add to it.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> EmptyStringValueMap = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Friendly labels keyed by EXIF tag name; for example, ExposureTime is shown as "Shutter
        /// Speed" and ISOSpeedRatings as "ISO". A tag missing here has no label from this table, so
        /// a lookup must use TryGetValue or check the key first.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> ExifDisplayNames = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ExposureTime"] = "Shutter Speed",
            ["FNumber"] = "F-Number",
            ["ISOSpeedRatings"] = "ISO",
            ["SensitivityType"] = "Sensitivity Type",
            ["StandardOutputSensitivity"] = "Standard Output Sensitivity",
            ["RecommendedExposureIndex"] = "Recommended Exposure Index",
            ["ISOSpeed"] = "ISO Speed",
            ["ISOSpeedLatitudeyyy"] = "ISO Speed Latitude yyy",
            ["ISOSpeedLatitudezzz"] = "ISO Speed Latitude zzz",
            ["ExposureBiasValue"] = "Exposure Bias Value",
            ["FocalLength"] = "Focal Length",
            ["Flash"] = "Flash",
            ["ExposureProgram"] = "Exposure Program",
            ["SubjectDistance"] = "Subject Distance",
            ["SubjectDistanceRange"] = "Subject Distance Range",
            ["WhiteBalance"] = "White Balance",
            ["MeteringMode"] = "Metering Mode",
            ["FocalLengthIn35mmFilm"] = "Focal Length in 35mm Film",
            ["SceneCaptureType"] = "Scene Capture Type",
            ["Contrast"] = "Contrast",
            ["Saturation"] = "Saturation",
            ["Sharpness"] = "Sharpness",
            ["Make"] = "Make",
            ["Model"] = "Model",
            ["OwnerName"] = "Camera Owner Name",
            ["BodySerialNumber"] = "Body Serial Number",
            ["LensSpecification"] = "Lens Specification",
            ["LensMake"] = "Lens Make",
            ["LensModel"] = "Lens Model",
            ["LensSerialNumber"] = "Lens Serial Number",
            ["FlashBias"] = "Flash Bias",
            ["Software"] = "Software",
            ["DateTime"] = "Date/Time",
            ["DateTimeOriginal"] = "Date/Time Original",
            ["DateTimeDigitized"] = "Date/Time Digitized",
            ["Orientation"] = "Orientation",
            ["ImageDescription"] = "Image Description",
            ["Artist"] = "Artist",
            ["Copyright"] = "Copyright",
            ["UserComment"] = "User Comment",
            ["FileComment"] = "File Comment",
            ["GPSLatitude"] = "Latitude",
            ["GPSLatitudeRef"] = "Latitude Reference",
            ["GPSLongitude"] = "Longitude",
            ["GPSLongitudeRef"] = "Longitude Reference",
            ["GPSAltitudeRef"] = "Altitude Reference",
            ["GPSAltitude"] = "Altitude",
            ["GPSTimestamp"] = "GPS Timestamp",
            ["GPSSatellites"] = "GPS Satellites",
            ["GPSStatus"] = "GPS Status",
            ["GPSMeasureMode"] = "GPS Measurement Mode",
            ["GPSDOP"] = "GPS Degree of Precision",
            ["GPSSpeedRef"] = "GPS Speed Reference",
            ["GPSSpeed"] = "GPS Speed",
            ["GPSTrackRef"] = "GPS Direction Movement Reference",
            ["GPSTrack"] = "GPS Direction Movement",
            ["GPSImgDirectionRef"] = "GPS Image Direction Reference",
            ["GPSImgDirection"] = "GPS Image Direction",
            ["GPSMapDatum"] = "GPS Map Datum",
            ["GPSDestLatitudeRef"] = "GPS Destination Latitude Reference",
            ["GPSDestLatitude"] = "GPS Destination Latitude",
            ["GPSDestLongitudeRef"] = "GPS Destination Longitude Reference",
            ["GPSDestLongitude"] = "GPS Destination Longitude",
            ["GPSDestBearingRef"] = "GPS Destination Bearing Reference",
            ["GPSDestBearing"] = "GPS Destination Bearing",
            ["GPSDestDistanceRef"] = "GPS Destination Distance Reference",
            ["GPSDestDistance"] = "GPS Destination Distance",
            ["GPSProcessingMethod"] = "GPS Processing Method",
            ["GPSAreaInformation"] = "GPS Area Information",
            ["GPSDateStamp"] = "GPS Date Stamp",
            ["GPSDifferential"] = "GPS Differential",
            ["GPSHPositioningError"] = "GPS Horizontal Positioning Error",
            ["ApertureValue"] = "Aperture Value",
            ["BrightnessValue"] = "Brightness Value",
            ["CFAPattern"] = "CFA Pattern",
            ["ColorSpace"] = "Colorspace",
            ["ComponentsConfiguration"] = "Component Config.",
            ["CompressedBitsPerPixel"] = "Compressed BPP",
            ["CustomRendered"] = "Custom Rendered",
            ["DeviceSettingDescription"] = "Device Setting Description",
            ["DigitalZoomRatio"] = "Digital Zoom Ratio",
            ["ExifVersion"] = "Exif Version",
            ["ExposureIndex"] = "Exposure Index",
            ["ExposureMode"] = "Exposure Mode",
            ["FileSource"] = "File Source",
            ["FlashEnergy"] = "Flash Energy",
            ["FlashpixVersion"] = "FlashPix Version",
            ["FocalPlaneResolutionUnit"] = "Focal Plane Res. Unit",
            ["FocalPlaneXResolution"] = "Focal Plane X Res.",
            ["FocalPlaneYResolution"] = "Focal Plane Y Res.",
            ["GainControl"] = "Gain Control",
            ["GPSVersionID"] = "GPS Version ID",
            ["ImageUniqueID"] = "Image Unique ID",
            ["LightSource"] = "Light Source",
            ["MaxApertureValue"] = "Max. Aperture Value",
            ["OECF"] = "Optoelectric Coeff.",
            ["PixelXDimension"] = "Pixel X Dimension",
            ["PixelYDimension"] = "Pixel Y Dimension",
            ["PrimaryChromaticities"] = "Primary Chromaticities",
            ["ReferenceBlackWhite"] = "Reference Black/White",
            ["RelatedSoundFile"] = "Related Sound File",
            ["ResolutionUnit"] = "Resolution Unit",
            ["SceneType"] = "Scene Type",
            ["SensingMethod"] = "Sensing Method",
            ["ShutterSpeedValue"] = "Shutter Speed Value",
            ["SpatialFrequencyResponse"] = "Spatial Freq. Response",
            ["SpectralSensitivity"] = "Spectral Sensitivity",
            ["SubjectArea"] = "Subject Area",
            ["SubjectLocation"] = "Subject Location",
            ["SubsecTime"] = "Subsec Time",
            ["SubsecTimeDigitized"] = "Subsec Time Digitized",
            ["SubsecTimeOriginal"] = "Subsec Time Original",
            ["WhitePoint"] = "Whitepoint",
            ["XResolution"] = "X Resolution",
            ["YResolution"] = "Y Resolution",
            ["YCbCrCoefficients"] = "YCbCr Coefficients",
            ["YCbCrPositioning"] = "YCbCr Positioning"
        };

        /// <summary>
        /// Order in which EXIF tags are listed. It holds the same names, in the same sequence, as
        /// ExifDisplayNames. Adding a tag to one without the other leaves it either unlabeled or
        /// unordered.
        /// </summary>
        private static readonly IReadOnlyList<string> ExifDisplayOrder =
        [
            "ExposureTime",
            "FNumber",
            "ISOSpeedRatings",
            "SensitivityType",
            "StandardOutputSensitivity",
            "RecommendedExposureIndex",
            "ISOSpeed",
            "ISOSpeedLatitudeyyy",
            "ISOSpeedLatitudezzz",
            "ExposureBiasValue",
            "FocalLength",
            "Flash",
            "ExposureProgram",
            "SubjectDistance",
            "SubjectDistanceRange",
            "WhiteBalance",
            "MeteringMode",
            "FocalLengthIn35mmFilm",
            "SceneCaptureType",
            "Contrast",
            "Saturation",
            "Sharpness",
            "Make",
            "Model",
            "OwnerName",
            "BodySerialNumber",
            "LensSpecification",
            "LensMake",
            "LensModel",
            "LensSerialNumber",
            "FlashBias",
            "Software",
            "DateTime",
            "DateTimeOriginal",
            "DateTimeDigitized",
            "Orientation",
            "ImageDescription",
            "Artist",
            "Copyright",
            "UserComment",
            "FileComment",
            "GPSLatitude",
            "GPSLatitudeRef",
            "GPSLongitude",
            "GPSLongitudeRef",
            "GPSAltitudeRef",
            "GPSAltitude",
            "GPSTimestamp",
            "GPSSatellites",
            "GPSStatus",
            "GPSMeasureMode",
            "GPSDOP",
            "GPSSpeedRef",
            "GPSSpeed",
            "GPSTrackRef",
            "GPSTrack",
            "GPSImgDirectionRef",
            "GPSImgDirection",
            "GPSMapDatum",
            "GPSDestLatitudeRef",
            "GPSDestLatitude",
            "GPSDestLongitudeRef",
            "GPSDestLongitude",
            "GPSDestBearingRef",
            "GPSDestBearing",
            "GPSDestDistanceRef",
            "GPSDestDistance",
            "GPSProcessingMethod",
            "GPSAreaInformation",
            "GPSDateStamp",
            "GPSDifferential",
            "GPSHPositioningError",
            "ApertureValue",
            "BrightnessValue",
            "CFAPattern",
            "ColorSpace",
            "ComponentsConfiguration",
            "CompressedBitsPerPixel",
            "CustomRendered",
            "DeviceSettingDescription",
            "DigitalZoomRatio",
            "ExifVersion",
            "ExposureIndex",
            "ExposureMode",
            "FileSource",
            "FlashEnergy",
            "FlashpixVersion",
            "FocalPlaneResolutionUnit",
            "FocalPlaneXResolution",
            "FocalPlaneYResolution",
            "GainControl",
            "GPSVersionID",
            "ImageUniqueID",
            "LightSource",
            "MaxApertureValue",
            "OECF",
            "PixelXDimension",
            "PixelYDimension",
            "PrimaryChromaticities",
            "ReferenceBlackWhite",
            "RelatedSoundFile",
            "ResolutionUnit",
            "SceneType",
            "SensingMethod",
            "ShutterSpeedValue",
            "SpatialFrequencyResponse",
            "SpectralSensitivity",
            "SubjectArea",
            "SubjectLocation",
            "SubsecTime",
            "SubsecTimeDigitized",
            "SubsecTimeOriginal",
            "WhitePoint",
            "XResolution",
            "YResolution",
            "YCbCrCoefficients",
            "YCbCrPositioning"
        ];
        /// <summary>
        /// EXIF tags in this set are formatted by dedicated code rather than shown as raw values.
        /// It includes the three OffsetTime tags, which have no label or position in the two
        /// display tables above.
        /// </summary>
        private static readonly HashSet<string> SpecialDisplayExifTags = new(StringComparer.Ordinal)
        {
            "ExposureTime",
            "FNumber",
            "ApertureValue",
            "MaxApertureValue",
            "ShutterSpeedValue",
            "ExposureBiasValue",
            "FocalLength",
            "FocalLengthIn35mmFilm",
            "ISOSpeedRatings",
            "Flash",
            "ExposureProgram",
            "SubjectDistanceRange",
            "WhiteBalance",
            "MeteringMode",
            "SceneCaptureType",
            "Contrast",
            "Saturation",
            "Sharpness",
            "Orientation",
            "ColorSpace",
            "CustomRendered",
            "ExposureMode",
            "FileSource",
            "GainControl",
            "LightSource",
            "ResolutionUnit",
            "SceneType",
            "SensingMethod",
            "ExifVersion",
            "FlashpixVersion",
            "GPSVersionID",
            "GPSLatitude",
            "GPSLongitude",
            "DateTime",
            "DateTimeOriginal",
            "DateTimeDigitized",
            "OffsetTime",
            "OffsetTimeOriginal",
            "OffsetTimeDigitized"
        };

        /// <summary>
        /// Built once by BuildExifDefinitions. Whatever that method reads from other static fields
        /// must already be initialized at this point in the order.
        /// </summary>
        private static readonly IReadOnlyList<ExifFieldDefinition> ExifDefinitions = BuildExifDefinitions();
        /// <summary>
        /// Uses reflection to find every public static property of ExifTag whose name starts with
        /// "XP" and whose type is a closed ExifTag&lt;T&gt;. It pairs each property's name, its tag
        /// value and the element type T. A property that returns null throws here. Because this
        /// runs in a static initializer, that failure surfaces as a TypeInitializationException the
        /// first time the class is used.
        /// </summary>
        private static readonly IReadOnlyList<ExifFieldDefinition> XpStorageDefinitions = typeof(ExifTag)
            .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .Where(property =>
                property.Name.StartsWith("XP", StringComparison.Ordinal) &&
                property.PropertyType.IsGenericType &&
                property.PropertyType.GetGenericTypeDefinition() == typeof(ExifTag<>))
            .Select(property => new ExifFieldDefinition(
                property.Name,
                property.GetValue(null) ?? throw new InvalidOperationException($"Failed to get EXIF tag '{property.Name}'."),
                property.PropertyType.GetGenericArguments()[0]))
            .ToList();
        /// <summary>
        /// Six groups of fields that describe the same fact in different stores. Each group opens
        /// with an IPTC key followed by one or two EXIF tags, for example Byline with Artist and
        /// XPAuthor. The third argument is true only for the XP-prefixed EXIF members.
        /// </summary>
        private static readonly AliasMember[][] AliasedFields =
        [
            [new("IPTC", "Byline", false), new("EXIF", "Artist", false), new("EXIF", "XPAuthor", true)],
            [new("IPTC", "CopyrightNotice", false), new("EXIF", "Copyright", false)],
            [new("IPTC", "Caption", false), new("EXIF", "ImageDescription", false), new("EXIF", "XPComment", true)],
            [new("IPTC", "CreatedDateTime", false), new("EXIF", "DateTimeOriginal", false)],
            [new("IPTC", "Name", false), new("EXIF", "XPTitle", true)],
            [new("IPTC", "Keywords", false), new("EXIF", "XPKeywords", true)]
        ];

        /// <summary>
        /// Exact formats accepted for user-typed dates. They cover colon, dash, T-separated,
        /// day-first dotted and compact forms, each with and without a time part. The dotted form
        /// is day first, so its first two digits are the day, not the month.
        /// </summary>
        private static readonly string[] AcceptedDateInputs =
        [
            "yyyy:MM:dd HH:mm:ss",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss",
            "dd.MM.yyyy HH:mm:ss",
            "yyyyMMdd HHmmss",
            "yyyy:MM:dd",
            "yyyy-MM-dd",
            "dd.MM.yyyy"
        ];

        /// <summary>
        /// EXIF fields that are also carried in the XMP packet; these are the same twelve names as
        /// RawStandardMappedExifKeys. The set uses the default string comparer, which is ordinal
        /// and therefore case-sensitive.
        /// </summary>
        private static readonly HashSet<string> ExifFieldsAPacketCarries =
        [
            "Artist", "Copyright", "ImageDescription",
            "DateTime", "DateTimeOriginal",
            "XPTitle", "XPComment", "XPSubject", "XPAuthor", "XPKeywords",
            "Software", "UserComment"
        ];

        /// <summary>
        /// Dublin Core properties stored as XMP language alternatives: an rdf:Alt whose rdf:li
        /// items carry xml:lang.
        /// </summary>
        private static readonly HashSet<XName> LanguageAlternativeProperties =
        [
            DcNamespace + "title",
            DcNamespace + "description",
            DcNamespace + "rights"
        ];

        /// <summary>
        /// Properties whose value lives in an RDF container: the three language alternatives, plus
        /// subject, creator, SupplementalCategories and SubjectCode.
        /// </summary>
        private static readonly HashSet<XName> ListConsumedProperties =
        [
            DcNamespace + "title",
            DcNamespace + "description",
            DcNamespace + "rights",
            DcNamespace + "subject",
            DcNamespace + "creator",
            PhotoshopNamespace + "SupplementalCategories",
            IptcCoreNamespace + "SubjectCode"
        ];

        /// <summary>
        /// This includes the ExifJson and IptcJson properties under the SytaRio namespace. There
        /// is no entry for creator contact info; the contact keys are paired with XMP names in
        /// ContactInfoMembers.
        /// </summary>
        private static readonly XName[] MappedXmpProperties =
        [
            DcNamespace + "title",
            DcNamespace + "description",
            DcNamespace + "rights",
            DcNamespace + "subject",
            DcNamespace + "creator",
            PhotoshopNamespace + "Headline",
            PhotoshopNamespace + "Category",
            PhotoshopNamespace + "SupplementalCategories",
            PhotoshopNamespace + "Credit",
            PhotoshopNamespace + "Source",
            PhotoshopNamespace + "Instructions",
            PhotoshopNamespace + "CaptionWriter",
            PhotoshopNamespace + "AuthorsPosition",
            PhotoshopNamespace + "City",
            PhotoshopNamespace + "State",
            PhotoshopNamespace + "Country",
            PhotoshopNamespace + "TransmissionReference",
            PhotoshopNamespace + "Urgency",
            PhotoshopNamespace + "DateCreated",
            IptcCoreNamespace + "Location",
            IptcCoreNamespace + "CountryCode",
            IptcCoreNamespace + "SubjectCode",
            TiffNamespace + "Artist",
            TiffNamespace + "Copyright",
            XmpNamespace + "CreateDate",
            XmpNamespace + "ModifyDate",
            XmpNamespace + "CreatorTool",
            ExifNamespace + "DateTimeOriginal",
            ExifNamespace + "UserComment",
            SytaRioExifJsonName,
            SytaRioIptcJsonName
        ];

        /// <summary>
        /// RDF/XML names that cannot be read as a node element. rdf:Description is absent because
        /// it is the ordinary node element, while Bag, Seq and Alt are included here.
        /// </summary>
        private static readonly HashSet<XName> NotANodeElement =
        [
            RdfNamespace + "RDF",
            RdfNamespace + "ID",
            RdfNamespace + "about",
            RdfNamespace + "parseType",
            RdfNamespace + "resource",
            RdfNamespace + "nodeID",
            RdfNamespace + "datatype",
            RdfNamespace + "li",
            RdfNamespace + "aboutEach",
            RdfNamespace + "aboutEachPrefix",
            RdfNamespace + "bagID",
            RdfNamespace + "value",
            RdfNamespace + "Bag",
            RdfNamespace + "Seq",
            RdfNamespace + "Alt"
        ];

        /// <summary>
        /// IPTC keys that have an XMP counterpart. The three Contact keys are included and get
        /// their XMP names from ContactInfoMembers.
        /// </summary>
        private static readonly HashSet<string> XmpMappedIptcKeys = new(StringComparer.Ordinal)
        {
            "Name", "Caption", "Headline", "Category", "SupplementalCategories",
            "Keywords", "Byline", "CopyrightNotice", "CreatedDateTime", "Source",
            "Credit", "SpecialInstructions", "CaptionWriter", "BylineTitle",
            "SubLocation", "ImageCity", "ImageProvinceState", "ImageCountry", "CountryCode",
            "OriginalTransmissionReference", "Urgency", "ContactCity", "ContactProvinceState", "ContactCountry"
        };

        /// <summary>
        /// Pairs each IPTC contact key with the local name of its XMP property. The names are bare
        /// strings rather than XName values, so no namespace is attached here.
        /// </summary>
        private static readonly (string Key, string XmpProperty)[] ContactInfoMembers =
        {
            ("ContactCity", "CiAdrCity"),
            ("ContactProvinceState", "CiAdrRegion"),
            ("ContactCountry", "CiAdrCtry")
        };

        /// <summary>
        /// RDF syntax names as they may appear on attributes. Unlike NotANodeElement, this set
        /// includes Description and omits Bag, Seq and Alt.
        /// </summary>
        private static readonly HashSet<XName> RdfSyntaxAttributes =
        [
            RdfNamespace + "about",
            RdfNamespace + "ID",
            RdfNamespace + "nodeID",
            RdfNamespace + "resource",
            RdfNamespace + "datatype",
            RdfNamespace + "parseType",
            RdfNamespace + "aboutEach",
            RdfNamespace + "aboutEachPrefix",
            RdfNamespace + "bagID",
            RdfNamespace + "li",
            RdfNamespace + "RDF",
            RdfNamespace + "Description",
            RdfNamespace + "value"
        ];

        /// <summary>
        /// XMP date properties. The first three describe creation or capture and the last describes
        /// modification, which matches the split between CaptureTimeKeys and ModifyTimeKeys below.
        /// </summary>
        private static readonly XName[] DateProperties =
        [
            XmpNamespace + "CreateDate",
            PhotoshopNamespace + "DateCreated",
            ExifNamespace + "DateTimeOriginal",
            XmpNamespace + "ModifyDate"
        ];

        /// <summary>
        /// Capture time is held in both the IPTC CreatedDateTime key and the EXIF DateTimeOriginal
        /// tag, which AliasedFields also groups together. Modify time is held only in the EXIF
        /// DateTime tag.
        /// </summary>
        private static readonly string[] CaptureTimeKeys = ["CreatedDateTime", "DateTimeOriginal"];
        private static readonly string[] ModifyTimeKeys = ["DateTime"];
        /// <summary>
        /// Date-time formats recognized as already in a normalized shape. "K" accepts a trailing
        /// offset such as "+02:00" or "Z", and ".FFFFFFF" accepts up to seven fractional-second
        /// digits, with trailing zeros optional.
        /// </summary>
        private static readonly string[] CanonicalDateShapes =
        [
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy:MM:dd HH:mm:ss",
            "dd.MM.yyyy HH:mm:ss",
            "yyyyMMdd HHmmss",
            "yyyy-MM-ddTHH:mm:ssK",
            "yyyy-MM-ddTHH:mm:ss.FFFFFFFK"
        ];
        /// <summary>
        /// Date-only shapes. Unlike AcceptedDateInputs, this includes the compact "yyyyMMdd" form
        /// with no time part.
        /// </summary>
        private static readonly string[] CanonicalDateOnlyShapes =
        [
            "yyyy-MM-dd",
            "yyyyMMdd",
            "yyyy:MM:dd",
            "dd.MM.yyyy"
        ];
    }
}
