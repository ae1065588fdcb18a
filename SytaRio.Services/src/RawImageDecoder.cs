/*
 * Turns RAW camera files, given as paths or in-memory byte arrays, into JPEG thumbnails and
 * previews, and reads their capture metadata through the native LibRaw C API. The LibRaw-backed
 * entry points check IsLibRawAvailable first. That check probes the native library once and caches
 * the verdict in _libRawState, so a missing library makes these calls return null or 0 instead of
 * throwing. Each operation opens its own LibRaw handle and pins the caller's array when working
 * from memory. The processed image, the pin and the handle are released in finally blocks. Decoded
 * pixels go through RasterImage for AutoOrient, downscaling in ResizeIfNeeded and JPEG
 * re-encoding, while metadata comes from marshaling native memory into the sequential structs at
 * the end of the class.
 */
using SytaRio.Core.Models;
using SytaRio.Services.Imaging;
using SytaRio.Services.Imaging.Processing;
using SytaRio.Services.Imaging.Formats.Jpeg;
using SytaRio.Services.Imaging.Formats.Png;
using SytaRio.Services.Imaging.PixelFormats;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SytaRio.Services
{
    /// <summary>
    /// Optional RAW decoder powered by LibRaw's C API, loaded lazily as a native library.
    /// </summary>
    public static class RawImageDecoder
    {
        /// <summary>
        /// Every LibRaw return code and every errc out-value is compared against this; any other
        /// value ends the operation with null or 0.
        /// </summary>
        private const int LibRawSuccess = 0;
        /// <summary>
        /// Values of LibRawProcessedImageHeader.Type that DecodeInternal accepts: a JPEG goes to
        /// NormalizeJpeg, a pixel bitmap goes to ConvertBitmapToJpeg, and any other type yields
        /// null.
        /// </summary>
        private const int LibRawImageJpeg = 1;
        private const int LibRawImageBitmap = 2;

        // 0 = unknown, 1 = available, 2 = unavailable.
        private static int _libRawState;

        /// <summary>
        /// Decides from the path alone via MediaFileSupport; file contents are not inspected, so
        /// the byte[] overloads skip this check and leave rejection to libraw_open_buffer.
        /// </summary>
        public static bool IsRawFile(string filePath) => MediaFileSupport.IsRawPath(filePath);

        /// <summary>
        /// The first read can trigger the native probe and a log entry, so it may be slower than
        /// later reads.
        /// </summary>
        public static bool IsLibRawAvailable => ResolveLibRawAvailability();

        /// <summary>
        /// Returns the cached verdict when _libRawState already holds 1 or 2. Otherwise it probes,
        /// stores 1 or 2 with a volatile write so other threads see it, and logs when loading
        /// failed. Once 2 is stored, later calls never retry loading for the life of the process.
        /// </summary>
        private static bool ResolveLibRawAvailability()
        {
            int state = Volatile.Read(ref _libRawState);
            if (state != 0)
            {
                return state == 1;
            }

            bool loaded = ProbeLibRaw();
            Volatile.Write(ref _libRawState, loaded ? 1 : 2);
            if (!loaded)
            {
                Serilog.Log.Information("LibRaw native library is unavailable; RAW files will be skipped (thumbnails/metadata).");
            }

            return loaded;
        }

        /// <summary>
        /// Calling libraw_init runs LibRawNative's static constructor, which registers the
        /// resolver, and then makes the runtime load the DllImport. A missing library or entry
        /// point surfaces as an exception and yields false. A zero handle still counts as success
        /// because only loadability is being tested.
        /// </summary>
        private static bool ProbeLibRaw()
        {
            try
            {
                IntPtr probe = LibRawNative.libraw_init(0);
                if (probe != IntPtr.Zero)
                {
                    LibRawNative.libraw_close(probe);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Worked case with maxLongSide 512: a 160x120 embedded thumbnail gives 160 &lt; 512 in
        /// IsSmallerThan, so a full demosaic runs, and if that returns null the small embedded JPEG
        /// is still returned. A 1620x1080 embedded preview is scaled by NormalizeJpeg to 512x341;
        /// 512 &lt; 512 is false, so it is returned directly. With a limit of 0 or below the
        /// comparison is always false, so any embedded result wins.
        /// </summary>
        public static byte[]? DecodeThumbnailJpeg(string filePath, int maxLongSide, int quality)
        {
            if (!IsRawFile(filePath) || !File.Exists(filePath))
            {
                return null;
            }

            // Prefer embedded thumbnails for speed. Cameras often store a small (160x120) thumb,
            // which should fall back to full-frame decode+resize.
            byte[]? embedded = DecodeInternal(filePath, useEmbeddedThumbnail: true, maxLongSide, quality);
            if (embedded != null && !IsSmallerThan(embedded, maxLongSide))
            {
                return embedded;
            }

            return DecodeInternal(filePath, useEmbeddedThumbnail: false, maxLongSide, quality) ?? embedded;
        }

        /// <summary>
        /// Measures the already normalized JPEG with a strict comparison, so a long side exactly
        /// equal to maxLongSide counts as large enough. Bytes that cannot be loaded give false,
        /// which makes the caller keep the embedded result.
        /// </summary>
        private static bool IsSmallerThan(byte[] jpegBytes, int maxLongSide)
        {
            try
            {
                using RasterImage image = RasterImage.Load(jpegBytes);
                return Math.Max(image.Width, image.Height) < maxLongSide;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Embedded JPEG thumbnail only (no RAW demosaic). Returns null if absent.</summary>
        public static byte[]? DecodeEmbeddedThumbnailJpeg(string filePath, int maxLongSide, int quality)
        {
            if (!IsRawFile(filePath) || !File.Exists(filePath))
            {
                return null;
            }

            // No size check follows here, so an embedded thumbnail smaller than maxLongSide is
            // still returned; null comes back only when the file has none or LibRaw fails.
            return DecodeInternal(filePath, useEmbeddedThumbnail: true, maxLongSide, quality);
        }

        /// <summary>Buffer variant of <see cref="DecodeThumbnailJpeg(string,int,int)"/> for remote/CF streams.</summary>
        public static byte[]? DecodeThumbnailJpeg(byte[] fileBytes, int maxLongSide, int quality)
        {
            // A null or empty buffer returns null before LibRaw is touched. No extension check is
            // possible here, so non-RAW data is rejected only when libraw_open_buffer fails.
            if (fileBytes == null || fileBytes.Length == 0)
            {
                return null;
            }

            // Same order as the file variant: embedded thumbnail first, full decode only if that
            // yields null or is smaller than requested.
            byte[]? embedded = DecodeInternal(fileBytes, useEmbeddedThumbnail: true, maxLongSide, quality);
            // Same order as the path overload: the embedded thumbnail is tried first, and the full
            // demosaic runs only when it is missing or undersized.
            if (embedded != null && !IsSmallerThan(embedded, maxLongSide))
            {
                return embedded;
            }

            return DecodeInternal(fileBytes, useEmbeddedThumbnail: false, maxLongSide, quality) ?? embedded;
        }

        /// <summary>Buffer variant of <see cref="DecodeEmbeddedThumbnailJpeg(string,int,int)"/>; no full demosaic.</summary>
        public static byte[]? DecodeEmbeddedThumbnailJpeg(byte[] fileBytes, int maxLongSide, int quality)
        {
            if (fileBytes == null || fileBytes.Length == 0)
            {
                return null;
            }

            return DecodeInternal(fileBytes, useEmbeddedThumbnail: true, maxLongSide, quality);
        }

        /// <summary>
        /// Always takes the full unpack and dcraw_process path, with no embedded-thumbnail
        /// shortcut. A null maxLongSide keeps the demosaiced size, and quality defaults to 90 for
        /// the JPEG encoder.
        /// </summary>
        public static byte[]? DecodePreviewJpeg(string filePath, int? maxLongSide = null, int quality = 90)
        {
            if (!IsRawFile(filePath) || !File.Exists(filePath))
            {
                return null;
            }

            return DecodeInternal(filePath, useEmbeddedThumbnail: false, maxLongSide, quality);
        }

        /// <summary>
        /// Same full-decode path as the path overload, working from the caller's array, which
        /// DecodeInternal pins for the duration of the native reads.
        /// </summary>
        public static byte[]? DecodePreviewJpeg(byte[] fileBytes, int? maxLongSide = null, int quality = 90)
        {
            if (fileBytes == null || fileBytes.Length == 0)
            {
                return null;
            }

            return DecodeInternal(fileBytes, useEmbeddedThumbnail: false, maxLongSide, quality);
        }


        /// <summary>
        /// LibRaw-style flip code (0/3/5/6) from the file's <c>sizes.flip</c> field.
        /// Does not demosaic or adjust output orientation.
        /// </summary>
        public static int GetRawFlip(string filePath)
        {
            // 0 serves both as the "no rotation" code and as the failure result, so callers cannot
            // tell an unreadable file from an upright one.
            if (!IsRawFile(filePath) || !File.Exists(filePath))
            {
                return 0;
            }

            if (!IsLibRawAvailable)
            {
                return 0;
            }

            // Starts at zero so that finally only recycles and closes a handle that libraw_init
            // actually returned.
            IntPtr data = IntPtr.Zero;
            try
            {
                data = LibRawNative.libraw_init(0);
                if (data == IntPtr.Zero)
                {
                    return 0;
                }

                if (LibRawNative.OpenFile(data, filePath) != LibRawSuccess)
                {
                    return 0;
                }

                // Populate sizes without unpack / RAW demosaic.
                LibRawNative.libraw_adjust_sizes_info_only(data);
                // Reads the memory at the start of the handle as LibRawDataHeader and takes
                // Sizes.Flip. The value is meaningful only while that struct's field order and
                // sizes line up with the native layout.
                return Marshal.PtrToStructure<LibRawDataHeader>(data).Sizes.Flip;
            }
            catch
            {
                return 0;
            }
            finally
            {
                if (data != IntPtr.Zero)
                {
                    // Recycle then close is the release order used for every handle in this class;
                    // it runs on early returns and after caught exceptions alike.
                    LibRawNative.libraw_recycle(data);
                    LibRawNative.libraw_close(data);
                }
            }
        }

        /// <summary>
        /// Reads capture timestamp from LibRaw <c>imgother.timestamp</c>.
        /// Does not perform full RAW demosaic/unpack.
        /// </summary>
        public static DateTime? GetRawTakenDate(string filePath)
        {
            if (!IsRawFile(filePath) || !File.Exists(filePath))
            {
                return null;
            }

            if (!IsLibRawAvailable)
            {
                return null;
            }

            IntPtr data = IntPtr.Zero;
            try
            {
                // Each call creates and frees its own handle, so concurrent calls do not share
                // native state.
                data = LibRawNative.libraw_init(0);
                if (data == IntPtr.Zero)
                {
                    return null;
                }

                if (LibRawNative.OpenFile(data, filePath) != LibRawSuccess)
                {
                    return null;
                }

                // Only the open step precedes this read; neither unpack nor adjust_sizes_info_only
                // runs for the timestamp.
                IntPtr otherPtr = LibRawNative.libraw_get_imgother(data);
                if (otherPtr == IntPtr.Zero)
                {
                    return null;
                }

                LibRawImgOtherHeader other = Marshal.PtrToStructure<LibRawImgOtherHeader>(otherPtr);
                // Zero or negative timestamps are treated as missing rather than as the Unix
                // epoch.
                if (other.Timestamp <= 0)
                {
                    return null;
                }

                // Interprets the value as seconds since the Unix epoch and shifts it into this
                // machine's local time zone.
                return DateTimeOffset.FromUnixTimeSeconds(other.Timestamp).LocalDateTime;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (data != IntPtr.Zero)
                {
                    LibRawNative.libraw_recycle(data);
                    LibRawNative.libraw_close(data);
                }
            }
        }

        /// <summary>
        /// Immutable result of GetMetadataSnapshot. String and numeric members are null when LibRaw
        /// reported nothing or a non-positive value. Flip has no null state and falls back to 0.
        /// </summary>
        public sealed class RawMetadataSnapshot
        {
            public string? Make { get; init; }

            public string? Model { get; init; }

            public string? Software { get; init; }

            public string? Description { get; init; }

            public string? Artist { get; init; }

            public float? IsoSpeed { get; init; }

            public float? Shutter { get; init; }

            public float? Aperture { get; init; }

            public float? FocalLength { get; init; }

            public DateTime? TakenDate { get; init; }

            public int Flip { get; init; }

            public int? Width { get; init; }

            public int? Height { get; init; }
        }

        /// <summary>
        /// Reads iParams + imgother + sizes after <c>libraw_adjust_sizes_info_only</c>.
        /// Avoids LibRaw's expensive <c>get_decoder_info</c> work (noise_profile, clipped, etc.)
        /// that can throw multi-MB exception bursts on some RAW files (e.g. Nikon Z8 NEF).
        /// </summary>
        public static RawMetadataSnapshot? GetMetadataSnapshot(string filePath)
        {
            // Opening by path takes a file handle of its own; the byte[] overload below reads the
            // same fields from memory.
            if (!IsRawFile(filePath) || !File.Exists(filePath))
            {
                return null;
            }

            if (!IsLibRawAvailable)
            {
                return null;
            }

            IntPtr data = IntPtr.Zero;
            try
            {
                data = LibRawNative.libraw_init(0);
                if (data == IntPtr.Zero)
                {
                    return null;
                }

                if (LibRawNative.OpenFile(data, filePath) != LibRawSuccess)
                {
                    return null;
                }

                // Fills the sizes block, including the flip code and the dimensions read below,
                // without unpacking pixel data.
                LibRawNative.libraw_adjust_sizes_info_only(data);

                IntPtr paramsPtr = LibRawNative.libraw_get_iparams(data);
                IntPtr otherPtr = LibRawNative.libraw_get_imgother(data);
                LibRawDataHeader header = Marshal.PtrToStructure<LibRawDataHeader>(data);
                // When LibRaw returns no iparams or imgother pointer, a default struct is used
                // instead. Its array fields are null and its numbers are zero, so every field
                // derived from it becomes null rather than failing.
                LibRawIParamsHeader cameraInfo = paramsPtr == IntPtr.Zero
                    ? default
                    : Marshal.PtrToStructure<LibRawIParamsHeader>(paramsPtr);
                LibRawImgOtherHeader other = otherPtr == IntPtr.Zero
                    ? default
                    : Marshal.PtrToStructure<LibRawImgOtherHeader>(otherPtr);

                // Zero or negative float readings become null; for example, an Aperture of 0 is
                // dropped while 5.6 passes through. Width and Height come from libraw_get_iwidth
                // and libraw_get_iheight, and ReadPositive turns 0 into null.
                return new RawMetadataSnapshot
                {
                    Make = ReadCString(cameraInfo.Make),
                    Model = ReadCString(cameraInfo.Model),
                    Software = ReadCString(cameraInfo.Software),
                    Description = ReadCString(other.Description),
                    Artist = ReadCString(other.Artist),
                    IsoSpeed = other.IsoSpeed > 0 ? other.IsoSpeed : null,
                    Shutter = other.Shutter > 0 ? other.Shutter : null,
                    Aperture = other.Aperture > 0 ? other.Aperture : null,
                    FocalLength = other.FocalLen > 0 ? other.FocalLen : null,
                    TakenDate = other.Timestamp > 0
                        ? DateTimeOffset.FromUnixTimeSeconds(other.Timestamp).LocalDateTime
                        : null,
                    Flip = header.Sizes.Flip,
                    Width = ReadPositive(LibRawNative.libraw_get_iwidth(data)),
                    Height = ReadPositive(LibRawNative.libraw_get_iheight(data)),
                };
            }
            catch
            {
                return null;
            }
            finally
            {
                if (data != IntPtr.Zero)
                {
                    LibRawNative.libraw_recycle(data);
                    LibRawNative.libraw_close(data);
                }
            }
        }

        /// <summary>
        /// Reads metadata on a shared byte[] copy (CF download, library path). Avoids opening a
        /// second file handle while the foreground image still holds its memory mapping.
        /// </summary>
        public static RawMetadataSnapshot? GetMetadataSnapshot(byte[]? fileBytes)
        {
            // The buffer must hold the whole file; LibRaw parses it in place, and no path or
            // extension check applies.
            if (fileBytes == null || fileBytes.Length == 0)
            {
                return null;
            }

            if (!IsLibRawAvailable)
            {
                return null;
            }

            IntPtr data = IntPtr.Zero;
            // Starts unallocated so finally can test IsAllocated when libraw_init fails before
            // pinning.
            GCHandle pinned = default;
            try
            {
                data = LibRawNative.libraw_init(0);
                if (data == IntPtr.Zero)
                {
                    return null;
                }

                // Pinning stops the garbage collector from moving the array while LibRaw reads it
                // through a raw address; the pin is held until finally.
                pinned = GCHandle.Alloc(fileBytes, GCHandleType.Pinned);
                if (LibRawNative.libraw_open_buffer(data, pinned.AddrOfPinnedObject(), (nuint)fileBytes.Length) != LibRawSuccess)
                {
                    return null;
                }

                LibRawNative.libraw_adjust_sizes_info_only(data);

                IntPtr paramsPtr = LibRawNative.libraw_get_iparams(data);
                IntPtr otherPtr = LibRawNative.libraw_get_imgother(data);
                LibRawDataHeader header = Marshal.PtrToStructure<LibRawDataHeader>(data);
                LibRawIParamsHeader cameraInfo = paramsPtr == IntPtr.Zero
                    ? default
                    : Marshal.PtrToStructure<LibRawIParamsHeader>(paramsPtr);
                LibRawImgOtherHeader other = otherPtr == IntPtr.Zero
                    ? default
                    : Marshal.PtrToStructure<LibRawImgOtherHeader>(otherPtr);

                // Built field for field exactly like the path overload, so both overloads return
                // identical snapshots for the same bytes.
                return new RawMetadataSnapshot
                {
                    Make = ReadCString(cameraInfo.Make),
                    Model = ReadCString(cameraInfo.Model),
                    Software = ReadCString(cameraInfo.Software),
                    Description = ReadCString(other.Description),
                    Artist = ReadCString(other.Artist),
                    IsoSpeed = other.IsoSpeed > 0 ? other.IsoSpeed : null,
                    Shutter = other.Shutter > 0 ? other.Shutter : null,
                    Aperture = other.Aperture > 0 ? other.Aperture : null,
                    FocalLength = other.FocalLen > 0 ? other.FocalLen : null,
                    TakenDate = other.Timestamp > 0
                        ? DateTimeOffset.FromUnixTimeSeconds(other.Timestamp).LocalDateTime
                        : null,
                    Flip = header.Sizes.Flip,
                    Width = ReadPositive(LibRawNative.libraw_get_iwidth(data)),
                    Height = ReadPositive(LibRawNative.libraw_get_iheight(data)),
                };
            }
            catch
            {
                return null;
            }
            finally
            {
                // The pin is released before the handle is recycled and closed. Both steps run on
                // every exit path, including early null returns and caught exceptions.
                if (pinned.IsAllocated)
                {
                    pinned.Free();
                }

                if (data != IntPtr.Zero)
                {
                    LibRawNative.libraw_recycle(data);
                    LibRawNative.libraw_close(data);
                }
            }
        }

        /// <summary>
        /// Shared pipeline for the path-based decoders. It opens the file, then either unpacks the
        /// embedded thumbnail or unpacks and runs dcraw_process on the sensor data. LibRaw then
        /// builds an in-memory image, its payload is copied into managed memory, and the bytes are
        /// handed to NormalizeJpeg or ConvertBitmapToJpeg according to Type. Every failing step and
        /// every exception ends in null.
        /// </summary>
        private static byte[]? DecodeInternal(string filePath, bool useEmbeddedThumbnail, int? maxLongSide, int quality)
        {
            if (!IsLibRawAvailable)
            {
                return null;
            }

            IntPtr data = IntPtr.Zero;
            // Kept apart from data because the processed image is freed with
            // libraw_dcraw_clear_mem, not with the handle.
            IntPtr processed = IntPtr.Zero;

            try
            {
                data = LibRawNative.libraw_init(0);
                if (data == IntPtr.Zero)
                {
                    return null;
                }

                if (LibRawNative.OpenFile(data, filePath) != LibRawSuccess)
                {
                    return null;
                }

                if (useEmbeddedThumbnail)
                {
                    // The thumbnail branch skips unpack and dcraw_process entirely, which is what
                    // makes it the fast path.
                    if (LibRawNative.libraw_unpack_thumb(data) != LibRawSuccess)
                    {
                        return null;
                    }

                    // errc is LibRaw's out-status; a zero pointer and a nonzero errc are both
                    // treated as failure.
                    int errc = 0;
                    processed = LibRawNative.libraw_dcraw_make_mem_thumb(data, ref errc);
                    if (processed == IntPtr.Zero || errc != LibRawSuccess)
                    {
                        return null;
                    }
                }
                else
                {
                    if (LibRawNative.libraw_unpack(data) != LibRawSuccess)
                    {
                        return null;
                    }

                    // dcraw_process must follow a successful unpack; make_mem_image then reads its
                    // processed result.
                    if (LibRawNative.libraw_dcraw_process(data) != LibRawSuccess)
                    {
                        return null;
                    }

                    int errc = 0;
                    processed = LibRawNative.libraw_dcraw_make_mem_image(data, ref errc);
                    if (processed == IntPtr.Zero || errc != LibRawSuccess)
                    {
                        return null;
                    }
                }

                LibRawProcessedImageHeader image = Marshal.PtrToStructure<LibRawProcessedImageHeader>(processed);
                // An empty payload returns null before any allocation.
                if (image.DataSize == 0)
                {
                    return null;
                }

                // The header is one int, four ushorts and one uint, so Marshal.SizeOf gives 16.
                // DataSize payload bytes are copied from the address 16 bytes past the start of
                // the processed image.
                int headerSize = Marshal.SizeOf<LibRawProcessedImageHeader>();
                // DataSize is a uint cast to int; a value above int.MaxValue becomes negative, the
                // allocation throws, and the catch turns that into null.
                byte[] imageBytes = new byte[(int)image.DataSize];
                Marshal.Copy(IntPtr.Add(processed, headerSize), imageBytes, 0, imageBytes.Length);

                // Type decides the conversion: JPEG payloads are re-encoded, 8-bit bitmaps are
                // wrapped as pixels, and anything else yields null.
                return image.Type switch
                {
                    LibRawImageJpeg => NormalizeJpeg(imageBytes, maxLongSide, quality),
                    LibRawImageBitmap => ConvertBitmapToJpeg(imageBytes, image.Width, image.Height, image.Colors, image.Bits, maxLongSide, quality),
                    _ => null
                };
            }
            catch
            {
                return null;
            }
            finally
            {
                // The processed image is freed before the handle; clear_mem is reached only when
                // make_mem_thumb or make_mem_image returned a pointer.
                if (processed != IntPtr.Zero)
                {
                    LibRawNative.libraw_dcraw_clear_mem(processed);
                }

                if (data != IntPtr.Zero)
                {
                    LibRawNative.libraw_recycle(data);
                    LibRawNative.libraw_close(data);
                }
            }
        }

        /// <summary>
        /// Byte-array twin of the path overload. It differs only in opening through
        /// libraw_open_buffer on the pinned array and in freeing that pin in finally.
        /// </summary>
        private static byte[]? DecodeInternal(byte[] fileBytes, bool useEmbeddedThumbnail, int? maxLongSide, int quality)
        {
            if (!IsLibRawAvailable)
            {
                return null;
            }

            IntPtr data = IntPtr.Zero;
            IntPtr processed = IntPtr.Zero;
            // Starts unallocated so finally can skip Free when libraw_init returns zero before
            // pinning.
            GCHandle pinned = default;

            try
            {
                data = LibRawNative.libraw_init(0);
                if (data == IntPtr.Zero)
                {
                    return null;
                }

                // The pin covers every later native step, because unpack and processing read from
                // this same buffer.
                pinned = GCHandle.Alloc(fileBytes, GCHandleType.Pinned);
                if (LibRawNative.libraw_open_buffer(data, pinned.AddrOfPinnedObject(), (nuint)fileBytes.Length) != LibRawSuccess)
                {
                    return null;
                }

                if (useEmbeddedThumbnail)
                {
                    if (LibRawNative.libraw_unpack_thumb(data) != LibRawSuccess)
                    {
                        return null;
                    }

                    int errc = 0;
                    processed = LibRawNative.libraw_dcraw_make_mem_thumb(data, ref errc);
                    if (processed == IntPtr.Zero || errc != LibRawSuccess)
                    {
                        return null;
                    }
                }
                else
                {
                    if (LibRawNative.libraw_unpack(data) != LibRawSuccess)
                    {
                        return null;
                    }

                    if (LibRawNative.libraw_dcraw_process(data) != LibRawSuccess)
                    {
                        return null;
                    }

                    int errc = 0;
                    processed = LibRawNative.libraw_dcraw_make_mem_image(data, ref errc);
                    if (processed == IntPtr.Zero || errc != LibRawSuccess)
                    {
                        return null;
                    }
                }

                LibRawProcessedImageHeader image = Marshal.PtrToStructure<LibRawProcessedImageHeader>(processed);
                if (image.DataSize == 0)
                {
                    return null;
                }

                int headerSize = Marshal.SizeOf<LibRawProcessedImageHeader>();
                byte[] imageBytes = new byte[(int)image.DataSize];
                Marshal.Copy(IntPtr.Add(processed, headerSize), imageBytes, 0, imageBytes.Length);

                return image.Type switch
                {
                    LibRawImageJpeg => NormalizeJpeg(imageBytes, maxLongSide, quality),
                    LibRawImageBitmap => ConvertBitmapToJpeg(imageBytes, image.Width, image.Height, image.Colors, image.Bits, maxLongSide, quality),
                    _ => null
                };
            }
            catch
            {
                return null;
            }
            finally
            {
                // Here the pin is freed first, then the processed image, then the handle.
                if (pinned.IsAllocated)
                {
                    pinned.Free();
                }

                if (processed != IntPtr.Zero)
                {
                    LibRawNative.libraw_dcraw_clear_mem(processed);
                }

                if (data != IntPtr.Zero)
                {
                    LibRawNative.libraw_recycle(data);
                    LibRawNative.libraw_close(data);
                }
            }
        }

        /// <summary>
        /// Every JPEG coming out of LibRaw is re-encoded here, even when no resizing is needed.
        /// AutoOrient runs before ResizeIfNeeded, and the output is written at the given quality.
        /// Load failures throw to DecodeInternal, whose catch turns them into null.
        /// </summary>
        private static byte[] NormalizeJpeg(byte[] jpegBytes, int? maxLongSide, int quality)
        {
            using RasterImage image = RasterImage.Load(jpegBytes);
            image.Mutate(ctx => ctx.AutoOrient());
            ResizeIfNeeded(image, maxLongSide);

            using MemoryStream output = new();
            image.Save(output, new JpegEncoder { Quality = quality });
            return output.ToArray();
        }

        /// <summary>
        /// Only 8-bit samples with positive dimensions are handled; 16-bit output returns null.
        /// Three channels are read as interleaved Rgb24 and one channel as L8, using width and
        /// height from the LibRaw header; other channel counts return null. No AutoOrient step runs
        /// on this branch.
        /// </summary>
        private static byte[]? ConvertBitmapToJpeg(byte[] bitmapBytes, int width, int height, int colors, int bits, int? maxLongSide, int quality)
        {
            if (width <= 0 || height <= 0 || bits != 8)
            {
                return null;
            }

            if (colors == 3)
            {
                using RasterImage<Rgb24> image = RasterImage.FromPixels<Rgb24>(bitmapBytes, width, height);
                ResizeIfNeeded(image, maxLongSide);
                using MemoryStream outputRgb = new();
                image.Save(outputRgb, new JpegEncoder { Quality = quality });
                return outputRgb.ToArray();
            }

            if (colors == 1)
            {
                using RasterImage<L8> image = RasterImage.FromPixels<L8>(bitmapBytes, width, height);
                ResizeIfNeeded(image, maxLongSide);
                using MemoryStream outputGray = new();
                image.Save(outputGray, new JpegEncoder { Quality = quality });
                return outputGray.ToArray();
            }

            return null;
        }

        /// <summary>
        /// Loads any encoded image RasterImage can read, applies AutoOrient and re-encodes it as
        /// PNG. Unlike the decoders above there is no try/catch, so load and encode errors reach
        /// the caller.
        /// </summary>
        public static byte[] NormalizeForDisplay(byte[] imageBytes)
        {
            using RasterImage image = RasterImage.Load(imageBytes);
            image.Mutate(ctx => ctx.AutoOrient());

            using MemoryStream output = new();
            image.Save(output, new PngEncoder());
            return output.ToArray();
        }

        /// <summary>
        /// Decode a stored file with in-library auto-orient (desktop / library load paths only).
        /// </summary>
        public static byte[] NormalizeFileForDisplay(string imagePath)
        {
            using RasterImage image = RasterImage.Load(imagePath);
            // Same as NormalizeForDisplay but loads from a path; exceptions likewise propagate to
            // the caller.
            image.Mutate(ctx => ctx.AutoOrient());

            using MemoryStream output = new();
            image.Save(output, new PngEncoder());
            return output.ToArray();
        }

        /// <summary>
        /// One scale factor for both axes keeps the aspect ratio and brings the long side down to
        /// maxLongSide. For example, 6000x4000 with a limit of 1600 gives ratio min(0.2667, 0.4) =
        /// 0.2667 and a 1600x1067 result. A ratio of 1 or more returns early, so images are never
        /// enlarged, and a null or non-positive limit means no resize.
        /// </summary>
        private static void ResizeIfNeeded(RasterImage image, int? maxLongSide)
        {
            if (maxLongSide is null or <= 0)
            {
                return;
            }

            double ratio = Math.Min(maxLongSide.Value / (double)image.Width, maxLongSide.Value / (double)image.Height);
            if (ratio >= 1)
            {
                return;
            }

            image.Mutate(ctx => ctx.Resize((int)Math.Round(image.Width * ratio), (int)Math.Round(image.Height * ratio)));
        }

        /// <summary>
        /// Maps zero or negative dimensions from LibRaw to null for the snapshot.
        /// </summary>
        private static int? ReadPositive(int value) => value > 0 ? value : null;

        /// <summary>
        /// Reads a fixed-size C char array up to the first zero byte or the array end, decodes it
        /// as ASCII and trims it. For example, the bytes of "Canon " followed by zeros yield
        /// "Canon". A buffer whose first byte is zero, or whose text is only spaces, yields null.
        /// ASCII decoding replaces bytes above 127 with '?'.
        /// </summary>
        private static string? ReadCString(byte[]? buffer)
        {
            if (buffer == null || buffer.Length == 0)
            {
                return null;
            }

            int terminator = Array.IndexOf(buffer, (byte)0);
            int count = terminator >= 0 ? terminator : buffer.Length;
            if (count <= 0)
            {
                return null;
            }

            string value = System.Text.Encoding.ASCII.GetString(buffer, 0, count).Trim();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// <summary>
        /// Holds the DllImport declarations and an assembly-wide resolver. The resolver maps the
        /// logical name "libraw" to a platform-specific file, trying the application folder before
        /// the system search.
        /// </summary>
        private static class LibRawNative
        {
            private const string LibRawLibraryName = "libraw";

            /// <summary>
            /// SetDllImportResolver accepts only one resolver per assembly and throws
            /// InvalidOperationException on a second registration; catching it lets the type still
            /// initialize. The resolver sees every DllImport in this assembly, which is why
            /// ResolveLibRaw filters by name.
            /// </summary>
            static LibRawNative()
            {
                try
                {
                    NativeLibrary.SetDllImportResolver(typeof(LibRawNative).Assembly, ResolveLibRaw);
                }
                catch (InvalidOperationException)
                {
                    // Resolver already registered, which is fine.
                }
            }

            /// <summary>
            /// Returning IntPtr.Zero hands resolution back to the runtime's default probing. For
            /// "libraw" that happens only after every candidate failed both as an
            /// application-relative path and as a bare name.
            /// </summary>
            private static IntPtr ResolveLibRaw(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
            {
                if (!string.Equals(libraryName, LibRawLibraryName, StringComparison.OrdinalIgnoreCase))
                {
                    return IntPtr.Zero;
                }

                foreach (string candidate in GetLibRawCandidates())
                {
                    string appRelative = Path.Combine(AppContext.BaseDirectory, candidate);
                    // The application-folder copy is tried before the bare name, so a bundled
                    // library takes precedence over one on the system search path.
                    if (File.Exists(appRelative) && NativeLibrary.TryLoad(appRelative, out IntPtr handle))
                    {
                        return handle;
                    }

                    if (NativeLibrary.TryLoad(candidate, out handle))
                    {
                        return handle;
                    }
                }

                return IntPtr.Zero;
            }

            /// <summary>
            /// Windows yields only the two DLL names, and macOS only the dylib names. Every other
            /// system gets the .so list: the unversioned name first, then numbered variants from
            /// highest to lowest.
            /// </summary>
            private static System.Collections.Generic.IEnumerable<string> GetLibRawCandidates()
            {
                // The Windows package naming convention is raw.dll; keep libraw.dll too.
                if (OperatingSystem.IsWindows())
                {
                    yield return "libraw.dll";
                    yield return "raw.dll";
                    yield break;
                }

                if (OperatingSystem.IsMacOS())
                {
                    yield return "libraw.dylib";
                    yield return "libraw.23.dylib";
                    yield return "libraw.22.dylib";
                    yield return "libraw.20.dylib";
                    yield break;
                }

                yield return "libraw.so";
                yield return "libraw.so.23";
                yield return "libraw.so.22";
                yield return "libraw.so.21";
                yield return "libraw.so.20";
                yield return "libraw.so.19";
            }

            [DllImport(LibRawLibraryName, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr libraw_init(uint flags);

            /// <summary>
            /// CharSet.Unicode marshals the path as UTF-16 for the wide entry point used on
            /// Windows.
            /// </summary>
            [DllImport(LibRawLibraryName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "libraw_open_wfile")]
            private static extern int libraw_open_wfile(IntPtr librawData, string filePath);

            /// <summary>
            /// Narrow-string entry point, used for paths on non-Windows systems.
            /// </summary>
            [DllImport(LibRawLibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "libraw_open_file")]
            private static extern int libraw_open_file(IntPtr librawData, string filePath);

            /// <summary>
            /// Takes a raw address and length, so the managed array behind it must stay pinned
            /// until LibRaw is finished with it.
            /// </summary>
            [DllImport(LibRawLibraryName, CallingConvention = CallingConvention.Cdecl)]
            public static extern int libraw_open_buffer(IntPtr librawData, IntPtr buffer, nuint size);

            [DllImport(LibRawLibraryName, CallingConvention = CallingConvention.Cdecl)]
            public static extern int libraw_unpack(IntPtr librawData);

            [DllImport(LibRawLibraryName, CallingConvention = CallingConvention.Cdecl)]
            public static extern int libraw_unpack_thumb(IntPtr librawData);

            [DllImport(LibRawLibraryName, CallingConvention = CallingConvention.Cdecl)]
            public static extern int libraw_adjust_sizes_info_only(IntPtr librawData);

            [DllImport(LibRawLibraryName, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr libraw_get_iparams(IntPtr librawData);

            [DllImport(LibRawLibraryName, CallingConvention = CallingConvention.Cdecl)]
            public static extern int libraw_get_iwidth(IntPtr librawData);

            [DllImport(LibRawLibraryName, CallingConvention = CallingConvention.Cdecl)]
            public static extern int libraw_get_iheight(IntPtr librawData);

            [DllImport(LibRawLibraryName, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr libraw_get_imgother(IntPtr librawData);

            [DllImport(LibRawLibraryName, CallingConvention = CallingConvention.Cdecl)]
            public static extern int libraw_dcraw_process(IntPtr librawData);

            /// <summary>
            /// Results of make_mem_image and make_mem_thumb must be released with
            /// libraw_dcraw_clear_mem, which both DecodeInternal overloads do in finally.
            /// </summary>
            [DllImport(LibRawLibraryName, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr libraw_dcraw_make_mem_image(IntPtr librawData, ref int errc);

            [DllImport(LibRawLibraryName, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr libraw_dcraw_make_mem_thumb(IntPtr librawData, ref int errc);

            [DllImport(LibRawLibraryName, CallingConvention = CallingConvention.Cdecl)]
            public static extern void libraw_dcraw_clear_mem(IntPtr processedImage);

            [DllImport(LibRawLibraryName, CallingConvention = CallingConvention.Cdecl)]
            public static extern void libraw_recycle(IntPtr librawData);

            [DllImport(LibRawLibraryName, CallingConvention = CallingConvention.Cdecl)]
            public static extern void libraw_close(IntPtr librawData);

            /// <summary>
            /// Picks the wide-char entry point on Windows, so the path is passed as UTF-16; other
            /// systems use the narrow entry point.
            /// </summary>
            public static int OpenFile(IntPtr librawData, string filePath)
            {
                return OperatingSystem.IsWindows()
                    ? libraw_open_wfile(librawData, filePath)
                    : libraw_open_file(librawData, filePath);
            }
        }

        /// <summary>
        /// Marshaled from the start of the LibRaw handle. Only a pointer and the sizes block are
        /// declared, and only Sizes.Flip is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LibRawDataHeader
        {
            public IntPtr RasterImage;
            public LibRawImageSizes Sizes;
        }


        /// <summary>
        /// Embedded in LibRawImgOtherHeader only to keep the offsets of Description and Artist
        /// correct; none of its values are read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct LibRawGpsInfoHeader
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[]? Latitude;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[]? Longitude;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[]? GpsTimestamp;
            public float Altitude;
            public byte AltRef, LatRef, LongRef, GpsStatus, GpsParsed;
        }

        /// <summary>
        /// Only Make, Model and Software are read. Guard and the fields after Software must keep
        /// their sizes and order, because the marshaler lays out every field in sequence.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct LibRawIParamsHeader
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[]? Guard;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[]? Make;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[]? Model;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[]? Software;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[]? NormalizedMake;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[]? NormalizedModel;
            public uint MakerIndex, RawCount, DngVersion, IsFoveon;
            public int Colors;
            public uint Filters;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)] public byte[]? XTrans;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)] public byte[]? XTransAbs;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public byte[]? CDesc;
            public uint XmpLen;
            public IntPtr XmpData;
        }

        /// <summary>
        /// Flip is the only field read; every earlier field fixes its offset, so none may be
        /// reordered or resized.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct LibRawImageSizes
        {
            public ushort RawHeight;
            public ushort RawWidth;
            public ushort Height;
            public ushort Width;
            public ushort TopMargin;
            public ushort LeftMargin;
            public ushort IHeight;
            public ushort IWidth;
            public uint RawPitch;
            public double PixelAspect;
            public int Flip;
        }

        /// <summary>
        /// ReadCString reads Description and Artist, and the snapshot takes the four floats and
        /// Timestamp; the GPS members exist to place Description and Artist at the right offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct LibRawImgOtherHeader
        {
            public float IsoSpeed;
            public float Shutter;
            public float Aperture;
            public float FocalLen;
            public long Timestamp;
            public uint ShotOrder;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public uint[]? GpsData;
            public LibRawGpsInfoHeader ParsedGps;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
            public byte[]? Description;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[]? Artist;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public float[]? AnalogBalance;
        }

        /// <summary>
        /// Type is compared with LibRawImageJpeg and LibRawImageBitmap. DataSize gives the number
        /// of payload bytes that DecodeInternal copies from just past this header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LibRawProcessedImageHeader
        {
            public int Type;
            public ushort Height;
            public ushort Width;
            public ushort Colors;
            public ushort Bits;
            public uint DataSize;
        }
    }
}
