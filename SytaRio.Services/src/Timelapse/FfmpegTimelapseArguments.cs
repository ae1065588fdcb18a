using System;
using System.Collections.Generic;
using System.Globalization;
using SytaRio.Core.Models;

namespace SytaRio.Services.Timelapse;

/// <summary>
/// Builds the FFmpeg command line for a decoded timelapse encode.
///
/// <para>
/// The encode reads raw <c>RGB</c> frames from standard input.
/// </para>
/// </summary>
///
/// <remarks>
/// <para>
/// The input is declared as full-range <c>RGB</c> with BT.709 primaries and the output is
/// tagged as limited-range BT.709.
/// </para>
///
/// <para>
/// <c>h264</c> caps the frame size. Both dimensions are made even because 4:2:0
/// subsampling needs them to be.
/// </para>
/// </remarks>
public static class FfmpegTimelapseArguments
{
    /// <summary>
    /// The largest long edge used with an H.264 encoder.
    /// </summary>
    public const int H264MaxLongSide = 4096;

    /// <summary>
    /// Bits per pixel per frame; the bitrate is this times width, height and frame rate.
    /// </summary>
    private const double NormalBitsPerPixel = 0.1;
    private const double HighBitsPerPixel = 0.2;
    /// <summary>
    /// Floor so small or slow encodes still get at least 1 Mbit/s.
    /// </summary>
    private const long MinimumBitrate = 1_000_000L;

    /// <summary>
    /// The largest frame window the <c>deflicker</c> filter smooths against.
    /// </summary>
    public const int DeflickerWindow = 5;

    /// <summary>
    /// Converts the full-range input to limited-range <c>BT.709</c> for the encoder.
    /// </summary>
    public const string ColorConversion = "scale=in_range=pc:out_range=tv:out_color_matrix=bt709";

    /// <summary>
    /// The encoded size for a normalised source frame.
    /// </summary>
    ///
    /// <param name="maxLongSide">
    /// The host's cap on the long edge, or zero for no cap. A frame already inside the cap is
    /// never enlarged.
    /// </param>
    ///
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown when <paramref name="sourceWidth"/> or <paramref name="sourceHeight"/> are not
    /// positive.
    /// </exception>
    public static (int Width, int Height) ResolveTargetSize(
        int sourceWidth,
        int sourceHeight,
        int maxLongSide,
        string encoder)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceWidth), "Frame size must be positive.");
        }

        // A cap makes an encode smaller only, never larger.
        var cap = maxLongSide > 0 ? maxLongSide : int.MaxValue;

        if (FfmpegEncoderCatalog.IsH264(encoder))
        {
            cap = Math.Min(cap, H264MaxLongSide);
        }

        double width = sourceWidth;
        double height = sourceHeight;
        var longest = Math.Max(width, height);

        if (longest > cap)
        {
            // Example: 6000x4000 with an H.264 cap of 4096 scales by 0.6827, giving 4096x2731,
            // which Even makes 4096x2730.
            var scale = cap / longest;
            width *= scale;
            height *= scale;
        }

        return (Even((int)Math.Round(width)), Even((int)Math.Round(height)));
    }

    /// <summary>
    /// The target bitrate in bits per second.
    /// </summary>
    public static long ComputeBitrate(
        int width,
        int height,
        int framesPerSecond,
        TimelapseQuality quality)
    {
        var rate = quality == TimelapseQuality.High ? HighBitsPerPixel : NormalBitsPerPixel;

        // Example: 1920x1080 at 30 fps, Normal, is 0.1 * 1920 * 1080 * 30 = 6,220,800 bit/s.
        return Math.Max((long)Math.Round(rate * width * height * framesPerSecond), MinimumBitrate);
    }

    /// <summary>
    /// Builds the command line.
    /// </summary>
    ///
    /// <param name="encoder">
    /// The selected encoder; see <see cref="FfmpegEncoderCatalog.ChooseEncoder"/>.
    /// </param>
    ///
    /// <param name="width">The target width, even.</param>
    /// <param name="height">The target height, even.</param>
    ///
    /// <param name="framesPerSecond">The playback rate of the assembled frames.</param>
    /// <param name="bitrate">The target bitrate in bits per second.</param>
    ///
    /// <param name="deflicker">
    /// Whether to smooth the exposure step between neighbouring frames.
    ///
    /// <para>
    /// Applied only when at least two frames are available.
    /// </para>
    /// </param>
    ///
    /// <param name="outputPath">The file the encode writes.</param>
    /// <param name="frameCount">The number of input frames, used to size the deflicker window.</param>
    ///
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown when a dimension is not positive and even, or the frame rate is not positive.
    /// </exception>
    public static IReadOnlyList<string> Build(
        string encoder,
        int width,
        int height,
        int framesPerSecond,
        long bitrate,
        bool deflicker,
        string outputPath,
        int frameCount)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(encoder);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        if (width <= 0 || height <= 0 || (width & 1) != 0 || (height & 1) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Video dimensions must be positive and even.");
        }

        if (framesPerSecond <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(framesPerSecond));
        }

        var rate = framesPerSecond.ToString(CultureInfo.InvariantCulture);

        var arguments = new List<string>
        {
            "-hide_banner",
            "-v", "error",
            "-nostats",
            "-f", "rawvideo",
            "-pix_fmt", "rgb24",
            "-video_size", string.Create(CultureInfo.InvariantCulture, $"{width}x{height}"),
            "-framerate", rate,
            "-color_primaries", "bt709",
            "-color_trc", "iec61966-2-1",
            "-colorspace", "rgb",
            "-color_range", "pc",
            "-i", "pipe:0",
        };

        // A zero or negative frameCount makes the window less than 2, so deflicker is skipped.
        var window = Math.Min(DeflickerWindow, frameCount);
        // Conversion must run before format=yuv420p so the range and matrix change is made from
        // RGB, not from already subsampled data.
        var filters = new List<string> { ColorConversion, "format=yuv420p" };

        if (deflicker && window >= 2)
        {
            filters.Add(string.Create(CultureInfo.InvariantCulture, $"deflicker=size={window}"));
        }

        arguments.Add("-vf");
        // Filters are joined with commas so they form one chain and run in list order.
        arguments.Add(string.Join(',', filters));

        arguments.AddRange(["-an", "-c:v", encoder]);

        // VideoToolbox commonly runs in software in CI and remote desktops; without this it
        // fails that environment for what is only a performance preference.
        if (
            string.Equals(encoder, "h264_videotoolbox", StringComparison.Ordinal)
            || string.Equals(encoder, "hevc_videotoolbox", StringComparison.Ordinal)
        )
        {
            arguments.AddRange(["-allow_sw", "1"]);
        }

        // These tags go after -c:v and the input, so they describe the output; the earlier set
        // before -i describes the raw RGB input.
        arguments.AddRange([
            "-b:v", bitrate.ToString(CultureInfo.InvariantCulture),
            "-pix_fmt", "yuv420p",
            "-colorspace", "bt709",
            "-color_primaries", "bt709",
            "-color_trc", "iec61966-2-1",
            "-color_range", "tv",
            "-r", rate,
            "-movflags", "+faststart",
            "-f", "mp4",
            "-y", outputPath,
        ]);

        return arguments;
    }

    /// <summary>
    /// Clears the low bit to round down to an even number, with 2 as the floor, so a 1-pixel edge
    /// still gives a valid size.
    /// </summary>
    private static int Even(int value) => Math.Max(2, value & ~1);
}
