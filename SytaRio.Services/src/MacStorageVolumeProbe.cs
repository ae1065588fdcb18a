/*
 * Describes a mounted macOS volume as a MediaVolume by starting from a path-derived fallback and
 * enriching it with Disk Arbitration data. Describe opens a session, turns the path into a CFURL,
 * gets the disk and copies its description dictionary. It then reads protocol, model, internal
 * flag and volume UUID using keys loaded lazily from the framework. ReadString converts CFString
 * values to managed strings, and Release frees each Core Foundation object Describe created. If
 * any native step yields a null handle, the fallback is returned unchanged.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.Versioning;
using SytaRio.Core.Models;

namespace SytaRio.Services;

[SupportedOSPlatform("macos")]
internal static class MacStorageVolumeProbe
{
    /// <summary>
    /// Holds the CFStringRef keys read once by LoadKeys. They are framework globals that this code
    /// never creates, so they are never released.
    /// </summary>
    private sealed record DescriptionKeys(
        nint VolumeUuid,
        nint DeviceProtocol,
        nint DeviceModel,
        nint DeviceInternal);

    /// <summary>
    /// LoadKeys runs on the first Describe call that reaches this check. A null result makes every
    /// later non-network Describe return the fallback.
    /// </summary>
    private static readonly Lazy<DescriptionKeys?> Keys = new(LoadKeys);

    private const string DiskArbitration =
        "/System/Library/Frameworks/DiskArbitration.framework/DiskArbitration";
    private const string CoreFoundation =
        "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    /// <summary>
    /// Passed to CFStringGetCString as the encoding Core Foundation uses for UTF-8.
    /// </summary>
    private const uint Utf8 = 0x08000100;

    [DllImport(DiskArbitration)]
    private static extern nint DASessionCreate(nint allocator);

    [DllImport(DiskArbitration)]
    private static extern nint DADiskCreateFromVolumePath(
        nint allocator,
        nint session,
        nint path);

    [DllImport(DiskArbitration)]
    private static extern nint DADiskCopyDescription(nint disk);

    [DllImport(CoreFoundation)]
    private static extern nint CFURLCreateFromFileSystemRepresentation(
        nint allocator,
        byte[] path,
        nint length,
        [MarshalAs(UnmanagedType.I1)] bool isDirectory);

    [DllImport(CoreFoundation)]
    private static extern nint CFDictionaryGetValue(nint dictionary, nint key);

    [DllImport(CoreFoundation)]
    private static extern nuint CFGetTypeID(nint value);

    [DllImport(CoreFoundation)]
    private static extern nuint CFStringGetTypeID();

    [DllImport(CoreFoundation)]
    private static extern nuint CFBooleanGetTypeID();

    [DllImport(CoreFoundation)]
    private static extern nuint CFUUIDGetTypeID();

    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFBooleanGetValue(nint value);

    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFStringGetCString(
        nint value,
        [Out] byte[] buffer,
        nint size,
        uint encoding);

    [DllImport(CoreFoundation)]
    private static extern nint CFUUIDCreateString(nint allocator, nint uuid);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(nint value);

    internal static MediaVolume Describe(string root, RemovableMediaKind kind)
    {
        // Example: "/Volumes/CARD" gets the label "CARD".
        var fallback = new MediaVolume
        {
            Path = root,
            // GetFileName("/") = "" — direct path equality is the root glyph's definition.
            Label = root == "/" ? root : Path.GetFileName(root),
            Kind = kind
        };
        // Network volumes skip Disk Arbitration entirely and keep only the path-derived fields.
        if (kind == RemovableMediaKind.Network ||
            Keys.Value is not { } keys)
        {
            return fallback;
        }

        var session = DASessionCreate(IntPtr.Zero);
        if (session == IntPtr.Zero)
        {
            return fallback;
        }

        // The handles start at zero so the finally block's Release skips any step that was never
        // reached.
        var url = IntPtr.Zero;
        var disk = IntPtr.Zero;
        var description = IntPtr.Zero;
        try
        {
            var pathBytes = Encoding.UTF8.GetBytes(root);
            // The path goes in as UTF-8 bytes with an explicit length, so no terminating NUL is
            // needed.
            url = CFURLCreateFromFileSystemRepresentation(
                IntPtr.Zero,
                pathBytes,
                pathBytes.Length,
                true);
            if (url == IntPtr.Zero)
            {
                return fallback;
            }

            disk = DADiskCreateFromVolumePath(IntPtr.Zero, session, url);
            if (disk == IntPtr.Zero)
            {
                return fallback;
            }

            description = DADiskCopyDescription(disk);
            if (description == IntPtr.Zero)
            {
                return fallback;
            }

            var protocol = ReadString(CFDictionaryGetValue(description, keys.DeviceProtocol));
            var model = ReadString(CFDictionaryGetValue(description, keys.DeviceModel));
            var deviceInternal = CFDictionaryGetValue(description, keys.DeviceInternal);
            var isUsb = string.Equals(protocol, "USB", StringComparison.OrdinalIgnoreCase);
            // A USB protocol forces false even when the disk reports itself internal. Otherwise
            // the value must be a CFBoolean that is true.
            var isInternal = !isUsb &&
                             deviceInternal != IntPtr.Zero &&
                             CFGetTypeID(deviceInternal) == CFBooleanGetTypeID() &&
                             CFBooleanGetValue(deviceInternal);
            // The model-based guess stands unless the protocol is "Secure Digital" or "NVMe",
            // which override it with SdCard or Ssd.
            var mediumKind = StorageMediumEvidence.FromProductName(model, isUsb);
            if (string.Equals(protocol, "Secure Digital", StringComparison.OrdinalIgnoreCase))
            {
                mediumKind = StorageMediumKind.SdCard;
            }
            else if (string.Equals(protocol, "NVMe", StringComparison.OrdinalIgnoreCase))
            {
                mediumKind = StorageMediumKind.Ssd;
            }

            var uuid = CFDictionaryGetValue(description, keys.VolumeUuid);
            string? mountedVolumeId = null;
            // The type check keeps a non-UUID value from reaching CFUUIDCreateString.
            if (uuid != IntPtr.Zero && CFGetTypeID(uuid) == CFUUIDGetTypeID())
            {
                var uuidText = IntPtr.Zero;
                try
                {
                    // The created string is owned here and is freed in the inner finally, even
                    // when ReadString returns null.
                    uuidText = CFUUIDCreateString(IntPtr.Zero, uuid);
                    var value = ReadString(uuidText);
                    if (value is not null)
                    {
                        // The key exists to reunite ejection and insertion. The volume-relative
                        // filesystem ID must not be compared among different SD reader volumes.
                        mountedVolumeId = "macos:" + value.ToUpperInvariant();
                    }
                }
                finally
                {
                    Release(uuidText);
                }
            }

            // Copies the fallback's path, label and kind, and adds the values read from the
            // description.
            return new MediaVolume
            {
                Path = fallback.Path,
                Label = fallback.Label,
                Kind = fallback.Kind,
                MountedVolumeId = mountedVolumeId,
                IsUsb = isUsb,
                IsKnownInternal = isInternal,
                MediumKind = mediumKind
            };
        }
        finally
        {
            // Releases in reverse order of creation. The uuid value read from the dictionary is
            // not released because it was never created here.
            Release(description);
            Release(disk);
            Release(url);
            Release(session);
        }
    }

    /// <summary>
    /// GetExport returns the address of each symbol, and ReadIntPtr dereferences that address to
    /// get the key itself. Returns null when the framework cannot be loaded.
    /// </summary>
    private static DescriptionKeys? LoadKeys()
    {
        // These are exported CFStringRef globals, not zero-argument accessor functions.
        if (!NativeLibrary.TryLoad(DiskArbitration, out var library))
        {
            return null;
        }
        return new DescriptionKeys(
            Marshal.ReadIntPtr(NativeLibrary.GetExport(library, "kDADiskDescriptionVolumeUUIDKey")),
            Marshal.ReadIntPtr(NativeLibrary.GetExport(library, "kDADiskDescriptionDeviceProtocolKey")),
            Marshal.ReadIntPtr(NativeLibrary.GetExport(library, "kDADiskDescriptionDeviceModelKey")),
            Marshal.ReadIntPtr(NativeLibrary.GetExport(library, "kDADiskDescriptionDeviceInternalKey")));
    }

    /// <summary>
    /// Returns null for a zero handle, a non-string value, a string that does not fit in 512 bytes
    /// with its terminator, or an empty string. Example: "USB" fills three bytes and a NUL, so
    /// IndexOf returns 3 and "USB" is returned.
    /// </summary>
    private static string? ReadString(nint value)
    {
        if (value == IntPtr.Zero || CFGetTypeID(value) != CFStringGetTypeID())
        {
            return null;
        }

        var bytes = new byte[512];
        if (!CFStringGetCString(value, bytes, bytes.Length, Utf8))
        {
            return null;
        }

        var length = Array.IndexOf(bytes, (byte)0);
        return length <= 0 ? null : Encoding.UTF8.GetString(bytes, 0, length);
    }

    /// <summary>
    /// The zero check keeps CFRelease from receiving a null handle, so callers can release handles
    /// that were never created.
    /// </summary>
    private static void Release(nint value)
    {
        if (value != IntPtr.Zero)
        {
            CFRelease(value);
        }
    }
}
