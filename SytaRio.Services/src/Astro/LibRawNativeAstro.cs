/*
 * P/Invoke declarations for the native LibRaw C API. A handle from libraw_init is used by every
 * other call. A file is opened through OpenFile, then unpacked and, after the setters, processed
 * by libraw_dcraw_process. libraw_dcraw_make_mem_image then copies the result into a block that is
 * freed with libraw_dcraw_clear_mem. The handle is released with libraw_close.
 */
using System.Runtime.InteropServices;

namespace SytaRio.Services.Astro;

internal static class LibRawNativeAstro
{
    /// <summary>
    /// A bare base name, so the runtime's native-library probing adds the platform's own prefix and
    /// extension when it resolves it.
    /// </summary>
    private const string LibRawLibraryName = "libraw";

    /// <summary>
    /// Managed layout of the header at the start of the block from libraw_dcraw_make_mem_image. The
    /// fields are sequential and match the native order, and the pixel bytes follow the header.
    /// DataSize is the number of those pixel bytes.
    /// </summary>
    public struct ProcessedImageHeader
    {
        public int Type;
        public ushort Height;
        public ushort Width;
        public ushort Colors;
        public ushort Bits;
        public uint DataSize;
    }

    /// <summary>
    /// Values for libraw_set_demosaic, following LibRaw's interpolation quality numbering.
    /// </summary>
    public static class Demosaic
    {
        public const int Bilinear = 0;
        public const int Vng = 1;
        public const int Ppg = 2;
        public const int Ahd = 3;
    }

    /// <summary>
    /// Returns an opaque handle, or zero if the library could not allocate one; a non-zero handle
    /// must end with libraw_close.
    /// </summary>
    [DllImport(LibRawLibraryName, EntryPoint = "libraw_init", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint libraw_init(uint flags);

    /// <summary>
    /// Windows entry point: CharSet.Unicode marshals the path as UTF-16, so paths outside the ANSI
    /// code page still open.
    /// </summary>
    [DllImport(LibRawLibraryName, EntryPoint = "libraw_open_wfile", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int libraw_open_wfile(nint data, string filePath);

    /// <summary>
    /// Narrow-string entry point, used on other platforms, where .NET marshals Ansi strings as
    /// UTF-8.
    /// </summary>
    [DllImport(LibRawLibraryName, EntryPoint = "libraw_open_file", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern int libraw_open_file(nint data, string filePath);

    [DllImport(LibRawLibraryName, EntryPoint = "libraw_unpack", CallingConvention = CallingConvention.Cdecl)]
    public static extern int libraw_unpack(nint data);

    [DllImport(LibRawLibraryName, EntryPoint = "libraw_dcraw_process", CallingConvention = CallingConvention.Cdecl)]
    public static extern int libraw_dcraw_process(nint data);

    /// <summary>
    /// Returns a pointer to a ProcessedImageHeader block, or zero with errorCode set; a non-zero
    /// block is owned by the caller until libraw_dcraw_clear_mem.
    /// </summary>
    [DllImport(LibRawLibraryName, EntryPoint = "libraw_dcraw_make_mem_image", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint libraw_dcraw_make_mem_image(nint data, ref int errorCode);

    [DllImport(LibRawLibraryName, EntryPoint = "libraw_dcraw_clear_mem", CallingConvention = CallingConvention.Cdecl)]
    public static extern void libraw_dcraw_clear_mem(nint processedImage);

    /// <summary>
    /// Frees the data of the current file but keeps the handle, so the same handle can open another
    /// file.
    /// </summary>
    [DllImport(LibRawLibraryName, EntryPoint = "libraw_recycle", CallingConvention = CallingConvention.Cdecl)]
    public static extern void libraw_recycle(nint data);

    [DllImport(LibRawLibraryName, EntryPoint = "libraw_close", CallingConvention = CallingConvention.Cdecl)]
    public static extern void libraw_close(nint data);

    [DllImport(LibRawLibraryName, EntryPoint = "libraw_versionNumber", CallingConvention = CallingConvention.Cdecl)]
    public static extern int libraw_versionNumber();

    [DllImport(LibRawLibraryName, EntryPoint = "libraw_set_output_bps", CallingConvention = CallingConvention.Cdecl)]
    public static extern void libraw_set_output_bps(nint data, int value);

    [DllImport(LibRawLibraryName, EntryPoint = "libraw_set_no_auto_bright", CallingConvention = CallingConvention.Cdecl)]
    public static extern void libraw_set_no_auto_bright(nint data, int value);

    /// <summary>
    /// Index 0 sets the gamma power and index 1 the toe slope.
    /// </summary>
    [DllImport(LibRawLibraryName, EntryPoint = "libraw_set_gamma", CallingConvention = CallingConvention.Cdecl)]
    public static extern void libraw_set_gamma(nint data, int index, float value);

    [DllImport(LibRawLibraryName, EntryPoint = "libraw_set_output_color", CallingConvention = CallingConvention.Cdecl)]
    public static extern void libraw_set_output_color(nint data, int value);

    /// <summary>
    /// Index selects one of the four channel multipliers that replace the camera's white balance.
    /// </summary>
    [DllImport(LibRawLibraryName, EntryPoint = "libraw_set_user_mul", CallingConvention = CallingConvention.Cdecl)]
    public static extern void libraw_set_user_mul(nint data, int index, float value);

    [DllImport(LibRawLibraryName, EntryPoint = "libraw_set_highlight", CallingConvention = CallingConvention.Cdecl)]
    public static extern void libraw_set_highlight(nint data, int value);

    [DllImport(LibRawLibraryName, EntryPoint = "libraw_set_adjust_maximum_thr", CallingConvention = CallingConvention.Cdecl)]
    public static extern void libraw_set_adjust_maximum_thr(nint data, float value);

    [DllImport(LibRawLibraryName, EntryPoint = "libraw_set_demosaic", CallingConvention = CallingConvention.Cdecl)]
    public static extern void libraw_set_demosaic(nint data, int value);

    [DllImport(LibRawLibraryName, EntryPoint = "libraw_get_color_maximum", CallingConvention = CallingConvention.Cdecl)]
    public static extern int libraw_get_color_maximum(nint data);

    [DllImport(LibRawLibraryName, EntryPoint = "libraw_get_iwidth", CallingConvention = CallingConvention.Cdecl)]
    public static extern int libraw_get_iwidth(nint data);

    [DllImport(LibRawLibraryName, EntryPoint = "libraw_get_iheight", CallingConvention = CallingConvention.Cdecl)]
    public static extern int libraw_get_iheight(nint data);

    [DllImport(LibRawLibraryName, EntryPoint = "libraw_get_raw_width", CallingConvention = CallingConvention.Cdecl)]
    public static extern int libraw_get_raw_width(nint data);

    [DllImport(LibRawLibraryName, EntryPoint = "libraw_get_raw_height", CallingConvention = CallingConvention.Cdecl)]
    public static extern int libraw_get_raw_height(nint data);

    [DllImport(LibRawLibraryName, EntryPoint = "libraw_get_cam_mul", CallingConvention = CallingConvention.Cdecl)]
    public static extern float libraw_get_cam_mul(nint data, int index);

    /// <summary>
    /// Colour index of the filter array at the given sensor position, used to map a Bayer mosaic.
    /// </summary>
    [DllImport(LibRawLibraryName, EntryPoint = "libraw_COLOR", CallingConvention = CallingConvention.Cdecl)]
    public static extern int libraw_COLOR(nint data, int row, int col);

    /// <summary>
    /// Picks the entry point by operating system, because each platform takes a different path
    /// encoding; both return LibRaw's error code.
    /// </summary>
    public static int OpenFile(nint data, string filePath)
    {
        return OperatingSystem.IsWindows() ? libraw_open_wfile(data, filePath) : libraw_open_file(data, filePath);
    }

    /// <summary>
    /// Header Type value for a bitmap, as opposed to an embedded JPEG; Success is LibRaw's zero
    /// return code.
    /// </summary>
    public const int ImageTypeBitmap = 2;
    public const int Success = 0;
}
