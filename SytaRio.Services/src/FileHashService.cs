using System.Security.Cryptography;
using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.PixelFormats;
using Serilog;

namespace SytaRio.Services;

public sealed class FileHashService : IFileHashService
{
    // Pixel hashes are taken in the RGBA32 domain, whatever the file's own depth,
    // so the same picture hashes alike however it was decoded. How hashes are
    // compared is on ArePixelHashesComparable.
    internal const string PixelHashPrefix = "sytario-raster-v1:";

    /// <summary>
    /// This is a 1 MiB buffer for sequential reads of large image files.
    /// </summary>
    private const int ReadBufferSize = 1024 * 1024;

    /// <summary>
    /// A content hash and a pixel hash name different things, and a bare value
    /// does not carry the difference.
    ///
    /// Only two hashes that both carry the pixel-hash prefix are comparable; a
    /// hash without it is comparable to nothing.
    /// </summary>
    internal static bool ArePixelHashesComparable(string left, string right) =>
        left.StartsWith(PixelHashPrefix, StringComparison.Ordinal)
        && right.StartsWith(PixelHashPrefix, StringComparison.Ordinal);

    public async Task<string?> ComputeContentHashAsync(string filePath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return null;

        try
        {
            // FileShare.Delete on purpose: the user's file must never be locked out
            // of their delete or rename while it is read.
            await using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                ReadBufferSize,
                FileOptions.Asynchronous | FileOptions.SequentialScan);

            // The hash is uppercase hex of SHA-256: 64 characters, with no prefix.
            // ArePixelHashesComparable therefore never treats it as a pixel hash.
            var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
            return Convert.ToHexString(hash);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on, while any other failure becomes a null hash logged at
            // debug level.
            throw;
        }
        catch (Exception error)
        {
            Log.Debug(error, "Could not compute the content hash of '{FilePath}'.", filePath);
            return null;
        }
    }

    public async Task<string?> ComputePixelHashAsync(string filePath, CancellationToken ct = default)
    {
        // Files that are not previewable images get null rather than an attempt to decode them.
        if (string.IsNullOrWhiteSpace(filePath) || !MediaFileSupport.IsPreviewableImagePath(filePath))
            return null;

        try
        {
            return await Task.Run(
                () => HashPixels(filePath, ct),
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error)
        {
            Log.Debug(error, "Could not compute the pixel hash of '{FilePath}'.", filePath);
            return null;
        }
    }

    private static string HashPixels(string filePath, CancellationToken ct)
    {
        using var image = RasterImage.Load<Rgba32>(filePath);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        // Geometry is part of the identity: a pixel buffer transposed or mirrored
        // into another shape must not hash as the same image.
        hash.AppendData(BitConverter.GetBytes(image.Width));
        // Width and height go in as native-endian 4-byte integers. A 2x8 image and an 8x2 image
        // with the same bytes therefore hash differently.
        hash.AppendData(BitConverter.GetBytes(image.Height));

        // Streamed row by row through the accessor rather than as one
        // whole-image span.
        image.ProcessRows(accessor =>
        {
            // Cancellation is checked once per row, so a large decode can stop part way.
            for (var y = 0; y < accessor.Height; y++)
            {
                ct.ThrowIfCancellationRequested();
                hash.AppendData(System.Runtime.InteropServices.MemoryMarshal.AsBytes(
                    accessor.GetRowSpan(y)));
            }
        });

        return PixelHashPrefix + Convert.ToHexString(hash.GetHashAndReset());
    }
}
