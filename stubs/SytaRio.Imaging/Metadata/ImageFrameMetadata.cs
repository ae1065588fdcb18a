// Stand-in over SixLabors.ImageSharp 2.1.13 for the renamed image library (SytaRio.Services.Imaging).
using SytaRio.Services.Imaging.Metadata.Profiles.Cicp;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using SytaRio.Services.Imaging.Metadata.Profiles.Icc;
using SytaRio.Services.Imaging.Metadata.Profiles.Xmp;
using IS = SixLabors.ImageSharp.Metadata;

namespace SytaRio.Services.Imaging.Metadata;

/// <summary>The metadata of one frame (a view onto ImageSharp's).</summary>
public sealed class ImageFrameMetadata
{
    private readonly IS.ImageFrameMetadata sharp;

    internal IS.ImageFrameMetadata Sharp => sharp;

    internal ImageFrameMetadata(IS.ImageFrameMetadata sharp) => this.sharp = sharp;

    public ExifProfile? ExifProfile
    {
        get => sharp.ExifProfile is null ? null : new ExifProfile(sharp.ExifProfile);
        set => sharp.ExifProfile = value?.Sharp;
    }

    public XmpProfile? XmpProfile
    {
        get => sharp.XmpProfile is null ? null : new XmpProfile(sharp.XmpProfile);
        set => sharp.XmpProfile = value?.Sharp;
    }

    public IccProfile? IccProfile
    {
        get => sharp.IccProfile is null ? null : new IccProfile(sharp.IccProfile);
        set => sharp.IccProfile = value?.Sharp;
    }

    /// <summary>ImageSharp 2.x decodes no cICP, so a frame never has one.</summary>
    public CicpProfile? CicpProfile => null;
}
