/*
 * Builds a deterministic lowercase-hex SHA-256 seal of an operation plan. Compute writes a header
 * and then each item into one memory stream, field by field in a fixed order, as length-prefixed
 * UTF-8 strings, and hashes the result. ComputeFromJournal copies journal records into the same
 * Header and Item shapes, so a seal can be rebuilt from stored rows. DigestValue hashes a single
 * string the same way.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SytaRio.Core.Models;

public static class OperationPlanSeal
{
    /// <summary>
    /// Written as the first field of every seal, so changing this text changes every computed seal.
    /// </summary>
    public const string Recipe = "SytaRio.OperationPlanSeal/1";

    /// <summary>
    /// Returns the 64-character lowercase hex SHA-256 of the UTF-8 bytes. Null input returns null
    /// rather than the hash of an empty value.
    /// </summary>
    public static string? DigestValue(string? value)
    {
        if (value is null)
        {
            return null;
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))
            .ToLowerInvariant();
    }

    public static string Compute(
        Header header,
        IReadOnlyList<Item> items)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(items);
        using MemoryStream stream = new();
        Write(stream, Recipe);
        Write(stream, header.Kind);
        Write(stream, header.Origin?.ToString());
        Write(stream, header.ScopeRoot);
        Write(stream, header.UndoOfOperationId?.ToString());
        // Booleans become "1" or "0", and the optional version is formatted with the invariant
        // culture, so the bytes don't depend on the machine's locale.
        Write(stream, header.VerifyContentHashes ? "1" : "0");
        Write(stream, header.CanonVersion?.ToString(CultureInfo.InvariantCulture));
        // Items are hashed in list order, so the same items in a different order give a different
        // seal.
        foreach (Item item in items)
        {
            Write(stream, item.ChangeKind);
            Write(stream, item.SourcePath);
            Write(stream, item.PlannedTargetPath);
            Write(stream, item.FieldSection);
            Write(stream, item.FieldKey);
            Write(stream, item.FileId?.ToString());
            Write(stream, item.OldValueSha256);
            Write(stream, item.NewValueSha256);
            Write(stream, item.StoredOldValue);
            Write(stream, item.StoredNewValue);
            Write(stream, item.OldValueTruncated ? "1" : "0");
            Write(stream, item.NewValueTruncated ? "1" : "0");
        }

        // SHA256.HashData(Stream) reads from the current position, which is at the end after
        // writing. Without the rewind only empty input would be hashed.
        stream.Position = 0;
        return Convert.ToHexString(SHA256.HashData(stream))
            .ToLowerInvariant();
    }

    public static string ComputeFromJournal(
        OperationRecord operation,
        IReadOnlyList<OperationItemRecord> items)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(items);
        return Compute(
            new Header
            {
                Kind = operation.Kind,
                Origin = operation.Origin,
                ScopeRoot = operation.ScopeRoot,
                UndoOfOperationId = operation.UndoOfOperationId,
                VerifyContentHashes = operation.VerifyContentHashes,
                CanonVersion = operation.CanonVersion
            },
            items.Select(item => new Item
            {
                ChangeKind = item.ChangeKind,
                SourcePath = item.SourcePath,
                PlannedTargetPath = item.PlannedTargetPath,
                FieldSection = item.FieldSection,
                FieldKey = item.FieldKey,
                FileId = item.FileId,
                OldValueSha256 = item.OldValueSha256,
                NewValueSha256 = item.NewValueSha256,
                StoredOldValue = item.OldValue,
                StoredNewValue = item.NewValue,
                OldValueTruncated = item.OldValueTruncated,
                NewValueTruncated = item.NewValueTruncated
            }).ToList());
    }

    /// <summary>
    /// Encodes a string as a 4-byte little-endian length followed by its UTF-8 bytes, so adjacent
    /// fields can't run together: "ab" writes 02 00 00 00 61 62. Null writes FF FF FF FF, which
    /// reads as -1 and can't match a real length. This keeps null distinct from an empty string,
    /// which writes 00 00 00 00.
    /// </summary>
    private static void Write(Stream stream, string? value)
    {
        if (value is null)
        {
            stream.Write(new byte[] { 255, 255, 255, 255 });
            return;
        }

        byte[] bytes = Encoding.UTF8.GetBytes(value);
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, bytes.Length);
        stream.Write(length);
        stream.Write(bytes);
    }

    public sealed record Header
    {
        public string Kind { get; init; }
        public OperationOrigin? Origin { get; init; }
        public string ScopeRoot { get; init; }
        public Guid? UndoOfOperationId { get; init; }
        public bool VerifyContentHashes { get; init; }
        public int? CanonVersion { get; init; }
    }

    public sealed record Item
    {
        public required string ChangeKind { get; init; }
        public string SourcePath { get; init; }
        public string? PlannedTargetPath { get; init; }
        public string? FieldSection { get; init; }
        public string? FieldKey { get; init; }
        public Guid? FileId { get; init; }
        public string? OldValueSha256 { get; init; }
        public string? NewValueSha256 { get; init; }
        public string? StoredOldValue { get; init; }
        public string? StoredNewValue { get; init; }
        public bool OldValueTruncated { get; init; }
        public bool NewValueTruncated { get; init; }
    }
}
