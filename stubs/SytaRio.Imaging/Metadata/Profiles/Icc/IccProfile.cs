// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using IS = SixLabors.ImageSharp.Metadata.Profiles.Icc;

namespace SytaRio.Services.Imaging.Metadata.Profiles.Icc;

/// <summary>The ICC colour profile of an image (wraps ImageSharp's).</summary>
public sealed class IccProfile
{
    public IccProfile(byte[] data)
        : this(new IS.IccProfile(data))
    {
    }

    internal IccProfile(IS.IccProfile sharp) => Sharp = sharp;

    internal IS.IccProfile Sharp { get; }

    public IccProfileHeader Header => new(Sharp.Header);

    public byte[] ToByteArray() => Sharp.ToByteArray();

    public IccProfile DeepClone() => new(Sharp.DeepClone());
}
