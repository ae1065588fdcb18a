/*
 * Reads an ICC colour profile from a stream or a byte span and returns a display name for it, null
 * when the bytes are not an acceptable profile, or the generic "ICC profile" when no usable
 * description is found. ReadName reads the fixed header first and checks its declared size and
 * signature before it allocates the whole profile. It then passes the full profile to Describe,
 * which checks the tag table and hands the description decoding to
 * TimelapseFrameProbe.ProfileDescription.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using SytaRio.Services.Timelapse;

namespace SytaRio.Services.Metadata;

/// <summary>
/// Reads the name of an ICC profile a format carries, from the profile's own description tag.
/// </summary>
internal static class EmbeddedColorProfile
{
    internal const int MaxProfileBytes = 8 * 1024 * 1024;
    /// <summary>
    /// The 128-byte ICC header plus the 4-byte big-endian tag count that follows it.
    /// </summary>
    private const int HeaderWithTagCountBytes = 132;
    private const int MaxDescriptionBytes = 65_536;

    internal static string? ReadName(Stream stream, uint? chunkLength = null)
    {
        Span<byte> header = stackalloc byte[HeaderWithTagCountBytes];
        stream.ReadExactly(header);

        uint profileLength = BinaryPrimitives.ReadUInt32BigEndian(header);
        // With a chunk length given, the profile's own length field must equal it exactly; a
        // mismatch rejects the profile.
        if (!HasProfileHeader(header, profileLength) || chunkLength is { } declaredLength && profileLength != declaredLength)
        {
            return null;
        }

        // The checked cast cannot overflow here because HasProfileHeader already capped the length
        // at 8 MiB.
        byte[] profile = new byte[checked((int)profileLength)];
        header.CopyTo(profile);
        stream.ReadExactly(profile.AsSpan(HeaderWithTagCountBytes));
        // Without a chunk length the stream must end exactly at the profile, so one trailing byte
        // rejects it.
        if (chunkLength is null && stream.ReadByte() >= 0)
        {
            return null;
        }
        return Describe(profile);
    }

    internal static string? Describe(ReadOnlySpan<byte> profile)
    {
        if (profile.Length < HeaderWithTagCountBytes
            || !HasProfileHeader(profile, (uint)profile.Length)
            || (int)BinaryPrimitives.ReadUInt32BigEndian(profile) != profile.Length)
        {
            return null;
        }

        uint tagCount = BinaryPrimitives.ReadUInt32BigEndian(profile[128..]);
        // The product is computed in ulong so a large count cannot wrap; for example, 3 tags end
        // the table at 132 + 36 = 168.
        ulong tableEnd = HeaderWithTagCountBytes + (ulong)tagCount * 12;
        if (tagCount > 4096 || tableEnd > (ulong)profile.Length)
        {
            return null;
        }

        bool sawDescription = false;
        for (int index = 0; index < tagCount; index++)
        {
            ReadOnlySpan<byte> entry = profile.Slice(HeaderWithTagCountBytes + index * 12, 12);
            uint offset = BinaryPrimitives.ReadUInt32BigEndian(entry[4..]);
            uint size = BinaryPrimitives.ReadUInt32BigEndian(entry[8..]);
            // Each tag's data must start after the table, hold at least 8 bytes and end inside the
            // profile.
            if (offset < tableEnd || size < 8 || (ulong)offset + size > (ulong)profile.Length)
            {
                return null;
            }
            if (entry[..4].SequenceEqual("desc"u8))
            {
                // A second "desc" tag, or one larger than 64 KiB, rejects the whole profile.
                if (sawDescription || size > MaxDescriptionBytes)
                {
                    return null;
                }
                sawDescription = true;
            }
        }

        string? name = sawDescription ? TimelapseFrameProbe.ProfileDescription(profile)?.Trim() : null;
        if (sawDescription && name is null)
        {
            return null;
        }
        // A missing, empty, longer than 256 character or control-bearing name falls back to the
        // generic label.
        return name is { Length: > 0 and <= 256 } && !name.Any(char.IsControl) ? name : "ICC profile";
    }

    private static bool HasProfileHeader(ReadOnlySpan<byte> header, uint size)
    {
        // Offset 36 holds the ICC profile file signature "acsp".
        return size >= HeaderWithTagCountBytes
            && size <= MaxProfileBytes
            && header[36..40].SequenceEqual("acsp"u8);
    }
}
