using System.Buffers.Binary;

namespace SytaRio.Data;

public sealed partial class CatalogService
{
    /// <summary>
    /// A 64-bit visual hash as the 8-byte big-endian blob the visual_fingerprints table stores
    /// (the inverse of DecodeUInt64Blob); null stays null.
    /// </summary>
    private static byte[]? EncodeVisualHash(ulong? value)
    {
        if (value is null)
            return null;
        var bytes = new byte[sizeof(ulong)];
        BinaryPrimitives.WriteUInt64BigEndian(bytes, value.Value);
        return bytes;
    }
}
