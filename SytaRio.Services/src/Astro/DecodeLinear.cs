using System.Runtime.InteropServices;
using SytaRio.Astro.Imaging;
using SytaRio.Core.Models;
using Serilog;

namespace SytaRio.Services.Astro;

/// <summary>
/// A raw frame as consumed by the accumulation pipeline: unpacked and demosaiced in LibRaw with unit
/// channel multipliers, but with no gamma or auto-brightening — pixel values stay proportional to
/// photon count so calibration and integration operate on linear data.
/// </summary>
/// <param name="Planes">The red, green and blue channels as equally sized float planes.</param>
/// <param name="WhiteLevel">
/// The level output samples were scaled to. The fixed <see cref="OutputWhiteLevel"/>, so every frame and
/// every master calibration frame share one scale independent of their sensors.
/// </param>
/// <param name="SensorWhiteLevel">The camera white-level metadata reported by LibRaw for the frame.</param>
/// <param name="CameraWhiteBalance">The camera white-balance coefficients LibRaw reported for the frame.</param>
/// <param name="DemosaicAlgorithm">The LibRaw demosaicing algorithm used to interpolate missing colour samples.</param>
public sealed record AstroLinearFrame(
    RgbPlanes Planes,
    float WhiteLevel,
    int SensorWhiteLevel,
    IReadOnlyList<float> CameraWhiteBalance,
    int DemosaicAlgorithm)
{
    /// <summary>
    /// The single white level every astro frame and masterframe is scaled to.
    /// </summary>
    /// <remarks>
    /// LibRaw's <c>output_bps=16</c> stretches samples across the 16-bit range, so reporting one constant
    /// lets every frame and masterframe share one scale.
    /// </remarks>
    public const float OutputWhiteLevel = 65535f;

    /// <summary>
    /// Horizontal width, in pixels, for the decoded raw frame.
    /// </summary>
    public int Width => Planes.Width;

    /// <summary>
    /// Vertical height, in pixels, for the decoded raw frame.
    /// </summary>
    public int Height => Planes.Height;
}

/// <summary>
/// Decodes camera raw files into <see cref="AstroLinearFrame"/>s for the astro accumulation pipeline.
/// </summary>
/// <remarks>
/// Uses the same LibRaw binary as the visualization raw decoder, but configures it for linear output
/// and reads the demosaiced image through <c>libraw_dcraw_make_mem_image</c>.
/// </remarks>
public static class AstroRawDecoder
{
    /// <summary>
    /// LibRaw keeps four channel multipliers, so both the user multipliers and the reported camera
    /// coefficients use four slots.
    /// </summary>
    private const int WhiteBalanceChannels = 4;

    /// <summary>
    /// Gets a value indicating whether the LibRaw binary is present.
    /// </summary>
    /// <remarks>
    /// Checked at runtime rather than build time, so platforms without LibRaw keep building and running.
    /// </remarks>
    public static bool IsAvailable => RawImageDecoder.IsLibRawAvailable;

    /// <summary>
    /// Determines whether a path names a camera raw file.
    /// </summary>
    /// <param name="filePath">The path to examine.</param>
    /// <returns><see langword="true"/> when the file name ends with a recognized raw extension; otherwise, <see langword="false"/>.</returns>
    public static bool IsRawFile(string filePath)
    {
        return MediaFileSupport.IsRawPath(filePath);
    }

    /// <summary>
    /// Decodes a file into linear RGB planes, or returns <see langword="null"/> when the file is not a
    /// readable raw file, LibRaw is unavailable, or the native library lacks the required entry points.
    /// </summary>
    /// <param name="filePath">The camera raw file to decode.</param>
    /// <param name="demosaicAlgorithm">The LibRaw demosaicing algorithm to use.</param>
    /// <param name="ct">A token that cancels decoding between native steps.</param>
    /// <returns>The decoded linear frame, or <see langword="null"/> if the file cannot be processed.</returns>
    public static AstroLinearFrame? DecodeLinear(
        string filePath,
        int demosaicAlgorithm = 0,
        CancellationToken ct = default)
    {
        // A blank path throws, while a missing, non-raw or undecodable file returns null. Callers
        // must handle both.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ct.ThrowIfCancellationRequested();

        // Cheap managed checks run before any native handle is created.
        if (!IsAvailable || !IsRawFile(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        // Both handles start at zero so the finally block frees only what was actually allocated,
        // whichever step exits.
        nint processor = nint.Zero;
        nint memImage = nint.Zero;

        try
        {
            processor = LibRawNativeAstro.libraw_init(0);
            if (processor == nint.Zero)
            {
                return null;
            }

            if (LibRawNativeAstro.OpenFile(processor, filePath) != 0)
            {
                return null;
            }

            // Options are set before processing, because dcraw_process reads them.
            ConfigureLinearOutput(processor, demosaicAlgorithm);

            if (LibRawNativeAstro.libraw_unpack(processor) != 0)
            {
                return null;
            }

            // Cancellation is only checked between native steps. An unpack or process call that is
            // already running is not interrupted.
            ct.ThrowIfCancellationRequested();

            if (LibRawNativeAstro.libraw_dcraw_process(processor) != 0)
            {
                return null;
            }

            int errorCode = 0;
            memImage = LibRawNativeAstro.libraw_dcraw_make_mem_image(processor, ref errorCode);
            if (memImage == nint.Zero || errorCode != 0)
            {
                return null;
            }

            var header = Marshal.PtrToStructure<LibRawNativeAstro.ProcessedImageHeader>(memImage);
            // Only a 16-bit, three-colour, non-empty image matches the layout SplitChannels reads.
            // Anything else returns null instead of being misread.
            if (header.Type != 2 ||
                header.Bits != 16 ||
                header.Colors != 3 ||
                header.Width == 0 ||
                header.Height == 0)
            {
                return null;
            }

            // Computed in long so large frames cannot overflow int. For example, 6000 × 4000 × 3 ×
            // 2 = 144,000,000 bytes must fit in DataSize.
            long requiredBytes = (long)header.Width * header.Height * header.Colors * sizeof(ushort);
            if (header.DataSize < requiredBytes)
            {
                return null;
            }

            // Pixel data follows the header directly, so this offset is only right while the
            // marshalled header layout matches LibRaw's.
            nint dataPointer = memImage + Marshal.SizeOf<LibRawNativeAstro.ProcessedImageHeader>();
            RgbPlanes planes = SplitChannels(dataPointer, header.Width, header.Height, ct);

            // Kept as metadata only. The samples were already scaled to 16 bits and are not
            // rescaled by this value.
            int sensorWhiteLevel = LibRawNativeAstro.libraw_get_color_maximum(processor);
            var cameraWhiteBalance = new float[WhiteBalanceChannels];
            for (int i = 0; i < cameraWhiteBalance.Length; i++)
            {
                cameraWhiteBalance[i] = LibRawNativeAstro.libraw_get_cam_mul(processor, i);
            }

            // The shared constant is reported rather than this sensor's maximum, so every frame keeps one scale.
            return new AstroLinearFrame(
                planes,
                AstroLinearFrame.OutputWhiteLevel,
                sensorWhiteLevel,
                cameraWhiteBalance,
                demosaicAlgorithm);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or TypeInitializationException)
        {
            // A LibRaw build lacking these entry points returns null, like a missing LibRaw.
            // Cancellation and other exceptions still propagate.
            Log.Warning(
                ex,
                "[ASTRO-RAW] LibRaw is present but does not expose the linear-decode entry points; astro RAW decoding is unavailable. Reported version number: {Version}.",
                TryGetVersionNumber());
            return null;
        }
        finally
        {
            // Runs on every return, exception and cancellation, so native buffers are always
            // released.
            if (memImage != nint.Zero)
            {
                LibRawNativeAstro.libraw_dcraw_clear_mem(memImage);
            }

            if (processor != nint.Zero)
            {
                LibRawNativeAstro.libraw_recycle(processor);
                LibRawNativeAstro.libraw_close(processor);
            }
        }
    }

    /// <summary>
    /// Configures the processor for linear output: 16 bits per sample with unit channel multipliers and
    /// no gamma, auto-brightening, or colour-space conversion.
    /// </summary>
    /// <param name="processor">The native processor to configure.</param>
    /// <param name="demosaicAlgorithm">The LibRaw demosaicing algorithm to use.</param>
    private static void ConfigureLinearOutput(nint processor, int demosaicAlgorithm)
    {
        // 16 bits per sample is what the header.Bits check expects, and it gives the 0–65535 range
        // that OutputWhiteLevel assumes.
        LibRawNativeAstro.libraw_set_output_bps(processor, 16);

        // No auto-brightening: values stay proportional to exposure.
        LibRawNativeAstro.libraw_set_no_auto_bright(processor, 1);

        // ICC gamma pair: linear light in, linear light out.
        LibRawNativeAstro.libraw_set_gamma(processor, 0, 1);
        LibRawNativeAstro.libraw_set_gamma(processor, 1, 1);

        // 0 = raw colour: sensor space, no xyz->rgb conversion.
        LibRawNativeAstro.libraw_set_output_color(processor, 0);

        // Unit multipliers for every channel.
        for (int i = 0; i < WhiteBalanceChannels; i++)
        {
            // Unit multipliers keep each channel at raw sensor response. The camera's own
            // coefficients are still read afterwards and reported in CameraWhiteBalance.
            LibRawNativeAstro.libraw_set_user_mul(processor, i, 1f);
        }

        // Keep saturated cores clipped rather than reconstructing them.
        LibRawNativeAstro.libraw_set_highlight(processor, 0);

        // Disable LibRaw's automatic maximum adjustment.
        LibRawNativeAstro.libraw_set_adjust_maximum_thr(processor, 0);

        // Passed through as given. 0 is this decoder's default.
        LibRawNativeAstro.libraw_set_demosaic(processor, demosaicAlgorithm);
    }

    /// <summary>
    /// Splits an interleaved 16-bit RGB buffer into three float planes.
    /// </summary>
    /// <param name="samples">Pointer to the interleaved source pixels.</param>
    /// <param name="width">Source width in pixels.</param>
    /// <param name="height">Source height in pixels.</param>
    /// <param name="ct">A token checked before each row.</param>
    /// <returns>The three channels as separately allocated planes.</returns>
    private static unsafe RgbPlanes SplitChannels(
        nint samples,
        int width,
        int height,
        CancellationToken ct)
    {
        var red = FloatPlane.Allocate(width, height);
        var green = FloatPlane.Allocate(width, height);
        var blue = FloatPlane.Allocate(width, height);

        // The buffer is interleaved RGB in rows with no padding, so pixel (x, y) starts at
        // (y·width + x)·3. For width 4000, pixel (10, 2) starts at 24030, with green at 24031 and
        // blue at 24032.
        var source = (ushort*)samples;
        for (int y = 0; y < height; y++)
        {
            // Checked once per row, so cancelling a large frame stops within one row and the
            // partly filled planes are dropped.
            ct.ThrowIfCancellationRequested();

            var redRow = red.Row(y);
            var greenRow = green.Row(y);
            var blueRow = blue.Row(y);
            // long keeps the offset from overflowing int on large frames.
            long sourceRow = (long)y * width * 3;
            for (int x = 0; x < width; x++)
            {
                long sample = sourceRow + (x * 3L);
                // Copied without scaling, so plane values span 0–65535 on the OutputWhiteLevel
                // scale.
                redRow[x] = source[sample];
                greenRow[x] = source[sample + 1];
                blueRow[x] = source[sample + 2];
            }
        }

        return new RgbPlanes(red, green, blue);
    }

    private static int TryGetVersionNumber()
    {
        // Used only while logging a binding failure, so it must not throw itself. 0 then means the
        // version could not be read.
        try
        {
            return LibRawNativeAstro.libraw_versionNumber();
        }
        catch
        {
            return 0;
        }
    }
}
