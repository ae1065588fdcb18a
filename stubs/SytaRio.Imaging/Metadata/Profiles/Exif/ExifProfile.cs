// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using System.Reflection;
using IS = SixLabors.ImageSharp.Metadata.Profiles.Exif;

namespace SytaRio.Services.Imaging.Metadata.Profiles.Exif;

/// <summary>The EXIF profile of an image (wraps ImageSharp's; values are views onto it).</summary>
public sealed class ExifProfile
{
    private static readonly MethodInfo SharpSetValue = typeof(IS.ExifProfile).GetMethods(BindingFlags.Instance | BindingFlags.Public)
        .Single(m => m.Name == nameof(IS.ExifProfile.SetValue) && m.IsGenericMethodDefinition);

    public ExifProfile()
        : this(new IS.ExifProfile())
    {
    }

    public ExifProfile(byte[] data)
        : this(new IS.ExifProfile(data))
    {
    }

    internal ExifProfile(IS.ExifProfile sharp) => Sharp = sharp;

    internal IS.ExifProfile Sharp { get; }

    public IReadOnlyList<IExifValue> Values => Sharp.Values.Select(IExifValue (v) => ExifValue.Create(v)).ToList();

    public IExifValue<TValueType>? GetValue<TValueType>(ExifTag<TValueType> tag)
        => TryGetValue(tag, out var value) ? value : null;

    public bool TryGetValue<TValueType>(ExifTag<TValueType> tag, out IExifValue<TValueType>? exifValue)
    {
        foreach (var value in Sharp.Values)
        {
            if ((ushort)value.Tag == tag.Value)
            {
                exifValue = new ExifValue<TValueType>(value, tag);
                return true;
            }
        }

        exifValue = null;
        return false;
    }

    /// <summary>Sets the value of a tag, adding it when absent. Only tags ImageSharp 2.x knows by id can be added.</summary>
    public void SetValue<TValueType>(ExifTag<TValueType> tag, TValueType value)
    {
        foreach (var existing in Sharp.Values)
        {
            if ((ushort)existing.Tag == tag.Value)
            {
                // A value that does not fit the existing tag throws here, unlike ImageSharp's
                // ExifProfile.SetValue, which ignores a failed TrySetValue on an existing tag and
                // just returns.
                if (!existing.TrySetValue(ExifValueConvert.ToSharp(value)))
                    throw new ArgumentException($"The value does not fit the EXIF tag {tag}.", nameof(value));
                return;
            }
        }

        var sharpTag = ExifTagTable.FindSharp(tag.Value)
            ?? throw new NotSupportedException($"EXIF tag 0x{tag.Value:X4} cannot be added: ImageSharp 2.x has no constant for it.");
        var sharpValueType = sharpTag.GetType().GetGenericArguments()[0];
        try
        {
            SharpSetValue.MakeGenericMethod(sharpValueType).Invoke(Sharp, [sharpTag, ExifValueConvert.ToSharp(value)]);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(ex.InnerException);
        }
    }

    /// <summary>Removes every value of <paramref name="tag"/>; true when one was there.</summary>
    public bool RemoveValue(ExifTag tag)
    {
        var removed = false;
        foreach (var value in Sharp.Values.Where(v => (ushort)v.Tag == tag.Value).ToList())
            removed |= Sharp.RemoveValue(value.Tag);
        return removed;
    }

    public byte[] ToByteArray() => Sharp.ToByteArray();

    public ExifProfile DeepClone() => new(Sharp.DeepClone());
}
