using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats;
using SytaRio.Services.Imaging.Metadata.Profiles.Exif;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.Watermark;

/// <summary>Carries the source's EXIF over to the watermarked result.</summary>
internal static class WatermarkExifCarrier
{
    /// <summary>The source's EXIF block as bytes; null when it has none or cannot be read.</summary>
    public static async Task<byte[]?> ReadRawAsync(string sourcePath, CancellationToken ct)
    {
        try
        {
            RasterImageInfo info = await RasterImage.IdentifyAsync(sourcePath, ct).ConfigureAwait(false);
            return info.Metadata.ExifProfile?.ToByteArray();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>Takes the decoded EXIF off the image, so only the carried copy is written.</summary>
    public static void Take(RasterImage image) => image.Metadata.ExifProfile = null;

    /// <summary>
    /// Saves the image with the source's EXIF; if the block cannot be attached, the image is saved
    /// without it.
    /// </summary>
    public static async Task SaveWithExifAsync(RasterImage image, IImageEncoder encoder, Stream stream,
        string extension, byte[] exif, ILogger logger, CancellationToken ct)
    {
        try
        {
            image.Metadata.ExifProfile = new ExifProfile(exif);
        }
        catch (Exception error)
        {
            logger.LogWarning(error, "Watermark: the EXIF of the {Extension} source could not be carried over", extension);
        }
        await image.SaveAsync(stream, encoder, ct).ConfigureAwait(false);
    }
}
