// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using System.Xml.Linq;
using IS = SixLabors.ImageSharp.Metadata.Profiles.Xmp;

namespace SytaRio.Services.Imaging.Metadata.Profiles.Xmp;

/// <summary>The XMP packet of an image (wraps ImageSharp's).</summary>
public sealed class XmpProfile
{
    public XmpProfile()
        : this(new IS.XmpProfile())
    {
    }

    public XmpProfile(byte[] data)
        : this(new IS.XmpProfile(data))
    {
    }

    internal XmpProfile(IS.XmpProfile sharp) => Sharp = sharp;

    internal IS.XmpProfile Sharp { get; }

    public XDocument? GetDocument() => Sharp.GetDocument();

    public byte[] ToByteArray() => Sharp.ToByteArray();

    public XmpProfile DeepClone() => new(Sharp.DeepClone());
}
