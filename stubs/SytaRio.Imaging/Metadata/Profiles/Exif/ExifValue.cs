// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
namespace SytaRio.Services.Imaging.Metadata.Profiles.Exif;

/// <summary>A view of one ImageSharp EXIF value; reads and writes go through to it.</summary>
internal class ExifValue : IExifValue
{
    internal ExifValue(SixLabors.ImageSharp.Metadata.Profiles.Exif.IExifValue sharp, ExifTag tag)
    {
        Sharp = sharp;
        Tag = tag;
    }

    internal SixLabors.ImageSharp.Metadata.Profiles.Exif.IExifValue Sharp { get; }

    public ExifTag Tag { get; }

    public bool IsArray => Sharp.IsArray;

    public object? GetValue() => ExifValueConvert.FromSharp(Sharp.GetValue());

    public bool TrySetValue(object? value) => Sharp.TrySetValue(ExifValueConvert.ToSharp(value));

    public override string ToString() => GetValue()?.ToString() ?? string.Empty;

    /// <summary>Wraps an ImageSharp value in the typed view of its tag.</summary>
    internal static ExifValue Create(SixLabors.ImageSharp.Metadata.Profiles.Exif.IExifValue sharp)
    {
        var tag = ExifTagTable.Find((ushort)sharp.Tag);
        var valueType = tag.GetType().IsGenericType ? tag.GetType().GetGenericArguments()[0] : null;
        return valueType is null
            ? new ExifValue(sharp, tag)
            : (ExifValue)Activator.CreateInstance(typeof(ExifValue<>).MakeGenericType(valueType), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, [sharp, tag], null)!;
    }
}

/// <summary>A typed view of one ImageSharp EXIF value.</summary>
internal sealed class ExifValue<TValueType> : ExifValue, IExifValue<TValueType>
{
    internal ExifValue(SixLabors.ImageSharp.Metadata.Profiles.Exif.IExifValue sharp, ExifTag tag)
        : base(sharp, tag)
    {
    }

    public TValueType Value
    {
        get => GetValue() is TValueType value ? value : default!;
        set => TrySetValue(value);
    }
}
