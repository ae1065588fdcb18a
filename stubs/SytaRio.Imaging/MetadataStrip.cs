// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using IS = SixLabors.ImageSharp;

namespace SytaRio.Services.Imaging;

/// <summary>Takes the profiles off an image for one encode and puts them back afterwards (SkipMetadata).</summary>
internal sealed class MetadataStrip : IDisposable
{
    private readonly IS.Image image;
    private readonly (IS.Metadata.Profiles.Exif.ExifProfile? Exif, IS.Metadata.Profiles.Iptc.IptcProfile? Iptc, IS.Metadata.Profiles.Xmp.XmpProfile? Xmp, IS.Metadata.Profiles.Icc.IccProfile? Icc) saved;
    private readonly List<(IS.Metadata.ImageFrameMetadata Frame, IS.Metadata.Profiles.Exif.ExifProfile? Exif, IS.Metadata.Profiles.Xmp.XmpProfile? Xmp, IS.Metadata.Profiles.Icc.IccProfile? Icc, IS.Metadata.Profiles.Iptc.IptcProfile? Iptc)> frames = [];

    public MetadataStrip(IS.Image image)
    {
        this.image = image;
        saved = (image.Metadata.ExifProfile, image.Metadata.IptcProfile, image.Metadata.XmpProfile, image.Metadata.IccProfile);
        foreach (var frame in image.Frames)
        {
            var m = frame.Metadata;
            frames.Add((m, m.ExifProfile, m.XmpProfile, m.IccProfile, m.IptcProfile));
        }

        Clear(image);
    }

    /// <summary>Removes every profile from the image and its frames.</summary>
    public static void Clear(IS.Image image)
    {
        var m = image.Metadata;
        m.ExifProfile = null;
        m.IptcProfile = null;
        m.XmpProfile = null;
        m.IccProfile = null;
        foreach (var frame in image.Frames)
        {
            frame.Metadata.ExifProfile = null;
            frame.Metadata.XmpProfile = null;
            frame.Metadata.IccProfile = null;
            frame.Metadata.IptcProfile = null;
        }
    }

    public void Dispose()
    {
        var m = image.Metadata;
        m.ExifProfile = saved.Exif;
        m.IptcProfile = saved.Iptc;
        m.XmpProfile = saved.Xmp;
        m.IccProfile = saved.Icc;
        foreach (var (frame, exif, xmp, icc, iptc) in frames)
        {
            frame.ExifProfile = exif;
            frame.XmpProfile = xmp;
            frame.IccProfile = icc;
            frame.IptcProfile = iptc;
        }
    }
}
