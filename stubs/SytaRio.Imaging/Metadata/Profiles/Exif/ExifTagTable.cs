// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using System.Reflection;
using IS = SixLabors.ImageSharp.Metadata.Profiles.Exif;

namespace SytaRio.Services.Imaging.Metadata.Profiles.Exif;

/// <summary>Finds the tag constants of both libraries by numeric id.</summary>
internal static class ExifTagTable
{
    private static readonly Dictionary<ushort, ExifTag> Tags = Collect<ExifTag>(typeof(ExifTag));
    private static readonly Dictionary<ushort, IS.ExifTag> SharpTags = Collect<IS.ExifTag>(typeof(IS.ExifTag));

    /// <summary>The named tag of <paramref name="id"/>, or an unnamed one.</summary>
    public static ExifTag Find(ushort id) => Tags.TryGetValue(id, out var tag) ? tag : new UnknownExifTag(id);

    /// <summary>ImageSharp's typed tag of the same id, if it has one.</summary>
    public static IS.ExifTag? FindSharp(ushort id) => SharpTags.GetValueOrDefault(id);

    private static Dictionary<ushort, T> Collect<T>(Type holder)
        where T : class
    {
        var result = new Dictionary<ushort, T>();
        foreach (var property in holder.GetProperties(BindingFlags.Public | BindingFlags.Static))
        {
            if (property.GetValue(null) is T tag)
            {
                var id = tag is ExifTag own ? own.Value : (ushort)(IS.ExifTag)(object)tag;
                result.TryAdd(id, tag);
            }
        }

        return result;
    }
}
