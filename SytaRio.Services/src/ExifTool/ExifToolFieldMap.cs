/*
 * Describes one form field's exiftool read tags, write tags and value kind.
 */
namespace SytaRio.Services.ExifTool;

public enum ExifToolFieldKind { Scalar, List, Date }

public sealed record ExifToolFieldMap(string[] ReadTags, string[] WriteTags, ExifToolFieldKind Kind);
