// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.Imaging.Metadata.Profiles.Cicp;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging.Metadata.Profiles.Icc;
using SytaRio.Services.Imaging.Metadata.Profiles.Iptc;
using SytaRio.Services.Imaging.Metadata.Profiles.Xmp;
using IS = SixLabors.ImageSharp.Metadata;

namespace SytaRio.Services.Imaging.Metadata;

/// <summary>The image-level metadata: resolution and profiles (a view onto ImageSharp's).</summary>
public sealed class ImageMetadata
{
    private readonly IS.ImageMetadata sharp;
    private ExifProfile? exif;
    private IptcProfile? iptc;
    private XmpProfile? xmp;
    private IccProfile? icc;

    internal ImageMetadata(IS.ImageMetadata sharp) => this.sharp = sharp;

    public double HorizontalResolution
    {
        get => sharp.HorizontalResolution;
        set => sharp.HorizontalResolution = value;
    }

    public double VerticalResolution
    {
        get => sharp.VerticalResolution;
        set => sharp.VerticalResolution = value;
    }

    public ExifProfile? ExifProfile
    {
        get => sharp.ExifProfile is null ? null : exif?.Sharp == sharp.ExifProfile ? exif : exif = new ExifProfile(sharp.ExifProfile);
        set => (exif, sharp.ExifProfile) = (value, value?.Sharp);
    }

    public IptcProfile? IptcProfile
    {
        get => sharp.IptcProfile is null ? null : iptc?.Sharp == sharp.IptcProfile ? iptc : iptc = new IptcProfile(sharp.IptcProfile);
        set => (iptc, sharp.IptcProfile) = (value, value?.Sharp);
    }

    public XmpProfile? XmpProfile
    {
        get => sharp.XmpProfile is null ? null : xmp?.Sharp == sharp.XmpProfile ? xmp : xmp = new XmpProfile(sharp.XmpProfile);
        set => (xmp, sharp.XmpProfile) = (value, value?.Sharp);
    }

    public IccProfile? IccProfile
    {
        get => sharp.IccProfile is null ? null : icc?.Sharp == sharp.IccProfile ? icc : icc = new IccProfile(sharp.IccProfile);
        set => (icc, sharp.IccProfile) = (value, value?.Sharp);
    }

    /// <summary>The format the image was decoded or identified from.</summary>
    public IImageFormat? SourceFormat { get; internal set; }

    /// <summary>Held here only: ImageSharp 2.x reads and writes no cICP.</summary>
    public CicpProfile? CicpProfile { get; set; }
}
