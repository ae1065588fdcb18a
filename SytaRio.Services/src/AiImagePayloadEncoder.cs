/*
 * Converts image files into JPEG bytes with neither side over 1024 pixels, and returns them as
 * Base64 strings or as data URLs built from those strings. PrepareImageBytesAsync handles each
 * path: it uses a RAW file's decoded preview when one is returned, and otherwise loads the image,
 * shrinks it if needed and re-encodes it.
 */
using SytaRio;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Formats.Jpeg;
using SytaRio.Services.Imaging.Processing;

namespace SytaRio.Services;

internal static class AiImagePayloadEncoder
{
    private const int MaxImageLongSide = 1024;
    private const int ResizedImageQuality = 90;

    public static async Task<IReadOnlyList<string>> EncodeAsBase64Async(
        IReadOnlyList<string> imagePaths,
        CancellationToken ct)
    {
        if (imagePaths.Count == 0)
        {
            return [];
        }

        var encoded = new List<string>(imagePaths.Count);
        foreach (var imagePath in imagePaths)
        {
            // Blank paths are skipped instead of failing, so the result can hold fewer entries
            // than imagePaths, and positions may not line up.
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                continue;
            }

            var imageBytes = await PrepareImageBytesAsync(imagePath, ct).ConfigureAwait(false);
            encoded.Add(Convert.ToBase64String(imageBytes));
        }

        return encoded;
    }

    public static async Task<IReadOnlyList<string>> EncodeAsDataUrlsAsync(
        IReadOnlyList<string> imagePaths,
        CancellationToken ct)
    {
        var encoded = await EncodeAsBase64Async(imagePaths, ct).ConfigureAwait(false);
        return encoded.Select(value => $"data:image/jpeg;base64,{value}").ToList();
    }

    private static async Task<byte[]> PrepareImageBytesAsync(string path, CancellationToken ct)
    {
        // A missing file throws rather than being skipped, so one vanished path fails the whole
        // batch.
        if (!File.Exists(path))
        {
            throw new InvalidOperationException($"The image file '{path}' no longer exists.");
        }

        if (RawImageDecoder.IsRawFile(path))
        {
            var previewBytes = RawImageDecoder.DecodePreviewJpeg(path, MaxImageLongSide, ResizedImageQuality);
            // A null or empty preview falls through, and the RAW file is then loaded like any
            // other image.
            if (previewBytes != null && previewBytes.Length > 0)
            {
                return previewBytes;
            }
        }

        await using var input = File.OpenRead(path);
        using var image = await RasterImage.LoadAsync(input, ct)
            .ConfigureAwait(false);

        // Only images with a side over 1024 are resized; an 800x600 image keeps its size but is
        // still re-encoded at quality 90.
        if (image.Width > MaxImageLongSide || image.Height > MaxImageLongSide)
        {
            image.Mutate(context => context.Resize(new ResizeOptions
            {
                Mode = ResizeMode.Max,
                Size = new Size(MaxImageLongSide, MaxImageLongSide)
            }));
        }

        await using var output = new MemoryStream();
        await image.SaveAsJpegAsync(output, new JpegEncoder
        {
            Quality = ResizedImageQuality
        }, ct).ConfigureAwait(false);
        return output.ToArray();
    }
}
