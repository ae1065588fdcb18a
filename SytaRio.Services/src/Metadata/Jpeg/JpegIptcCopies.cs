using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using SytaRio.Services.Metadata.Iptc;
using SytaRio.Services.MetadataBlocks;

namespace SytaRio.Services.Metadata.Jpeg;

/// <summary>
/// Finds the IPTC record a JPEG file keeps in the Photoshop APP13 segments ahead of its scan, and
/// checks that it is the record the decoder read.
/// </summary>
internal static class JpegIptcCopies
{
    private const byte MarkerPrefix = 0xFF;
    private const byte MarkerSoi = 0xD8;
    private const byte MarkerSos = 0xDA;
    private const byte MarkerEoi = 0xD9;
    private const byte MarkerApp13 = 0xED;
    private const byte MarkerRst0 = 0xD0;
    private const byte MarkerRst7 = 0xD7;
    // Sixty-four kibibytes.
    private const int BlockSize = 64 * 1024;

    public static async Task RequireReadableAsync(Stream stream, byte[]? decoded, CancellationToken ct)
    {
        var stored = await TheRecordAsync(stream, decoded, ct).ConfigureAwait(false);
        if (stored != null)
        {
            IimRecord.RequireReadable(stored, "JPEG");
        }
    }

    public static void RequireReadable(byte[] jpeg, byte[]? decoded)
    {
        var stored = TheRecordInMemory(jpeg, decoded);
        if (stored != null)
        {
            IimRecord.RequireReadable(stored, "JPEG");
        }
    }

    public static void RequireRewritable(byte[] jpeg, byte[]? decoded, byte[]? rewritten, IReadOnlySet<byte> edited)
    {
        var stored = TheRecordInMemory(jpeg, decoded);
        if (stored != null)
        {
            IimRecord.RequireRewritable(stored, rewritten ?? [], edited, "JPEG");
        }
    }

    /// <remarks>
    /// The same walk over bytes already in memory, for a caller that must decide before anything
    /// is written and holds the file itself. Nothing in the walk waits on a read here, so the
    /// await completes at once and the value is taken without holding a thread for the file.
    /// </remarks>
    private static byte[]? TheRecordInMemory(byte[] jpeg, byte[]? decoded)
    {
        // Not writable, so the walk cannot change the caller's bytes.
        using var stream = new MemoryStream(jpeg, writable: false);
        var awaited = TheRecordAsync(stream, decoded, CancellationToken.None);
        // A MemoryStream completes its reads synchronously, so an unfinished task here means the
        // walk awaited something other than the buffer.
        if (!awaited.IsCompleted)
        {
            throw new InvalidOperationException("A walk over bytes in memory waited on a read.");
        }
        return awaited.GetAwaiter().GetResult();
    }

    /// <returns>The stored record, or <c>null</c> when the file keeps none.</returns>
    /// <exception cref="System.IO.InvalidDataException">The segments cannot be followed, the IPTC is
    /// kept in more than one resource, or the stored record is not the one that was decoded.</exception>
    private static async ValueTask<byte[]?> TheRecordAsync(Stream stream, byte[]? decoded, CancellationToken ct)
    {
        var stored = await TheStoredRecordAsync(stream, ct).ConfigureAwait(false);
        // A missing stored record and a missing decoded record both compare as empty, so a file
        // without IPTC passes only when nothing was decoded.
        if (!(stored ?? []).AsSpan().SequenceEqual(decoded ?? []))
        {
            throw new InvalidDataException("JPEG: the IPTC ImageSharp reads is not the record the file keeps in front of its scan.");
        }
        return stored;
    }

    /// <returns>The payload of the one Photoshop resource 1028 ahead of the scan, or <c>null</c>
    /// when there is none.</returns>
    private static async ValueTask<byte[]?> TheStoredRecordAsync(Stream stream, CancellationToken ct)
    {
        List<byte[]> payloads;
        using (var reader = new SegmentReader(stream, ct))
        {
            try
            {
                payloads = await PhotoshopPayloadsAsync(reader, ct).ConfigureAwait(false);
            }
            catch (EndOfStreamException cause)
            {
                // A read that runs out of bytes is reported as EndOfStreamException.
                throw new InvalidDataException("JPEG: the file ends inside a segment.", cause);
            }
        }
        var resources = new List<byte[]>();
        foreach (var payload in payloads)
        {
            // Any Photoshop segment that fails to parse is refused, even if the IPTC sits in
            // another one, since the unparsed one may hold a second record.
            if (!JpegWrittenSegments.TryParseResources(payload, out var parsed))
            {
                throw new InvalidDataException("JPEG: a Photoshop APP13 segment does not parse, so the IPTC it may hold cannot be spoken for.");
            }
            // 0x0404 is resource 1028, the IPTC record.
            resources.AddRange(parsed.Where(resource => resource.ResourceId == 0x0404).Select(resource => resource.DataBytes));
        }
        if (resources.Count > 1)
        {
            // Which of several IPTC resources a reader takes cannot be told.
            throw new InvalidDataException("JPEG: the IPTC is kept in more than one Photoshop resource; which one is meant cannot be said.");
        }
        return resources.Count == 1 ? resources[0] : null;
    }

    /// <remarks>
    /// Collects the payloads of the Photoshop APP13 segments ahead of the scan; one that follows
    /// the scan is refused.
    /// </remarks>
    private static async ValueTask<List<byte[]>> PhotoshopPayloadsAsync(SegmentReader reader, CancellationToken ct)
    {
        var two = new byte[2];
        await reader.ReadExactlyAsync(two).ConfigureAwait(false);
        if (two[0] != MarkerPrefix || two[1] != MarkerSoi)
        {
            throw new InvalidDataException("JPEG: the file does not start with an SOI marker.");
        }

        var payloads = new List<byte[]>();
        var scanned = false;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // ReadByteAsync gives -1 at the end of the file, which also fails this test, so a file
            // that stops between segments is refused here.
            var next = await reader.ReadByteAsync().ConfigureAwait(false);
            if (next != MarkerPrefix)
            {
                throw new InvalidDataException("JPEG: the segments cannot be followed.");
            }
            // Fill bytes (0xFF) may come before the marker's code.
            do
            {
                next = await reader.ReadByteAsync().ConfigureAwait(false);
            }
            while (next == MarkerPrefix);
            // A run of fill bytes that reaches the end of the file leaves -1 here.
            if (next < 0)
            {
                throw new InvalidDataException("JPEG: the file ends inside a marker.");
            }
            var marker = next;

            // Set when the segment is an APP13 segment, whose payload is read rather than skipped.
            var app13Length = -1;
            // Restart markers carry no length, so they are passed over without reading one; the
            // loop repeats only after a scan, whose closing marker may itself start another
            // segment or scan.
            while (marker is < MarkerRst0 or > MarkerRst7)
            {
                if (marker == MarkerEoi)
                {
                    return payloads;
                }

                await reader.ReadExactlyAsync(two).ConfigureAwait(false);
                var length = BinaryPrimitives.ReadUInt16BigEndian(two);
                // The length counts its own two bytes, so anything below 2 cannot be a segment.
                if (length < 2)
                {
                    throw new InvalidDataException("JPEG: a segment length is invalid.");
                }
                var remaining = length - 2;

                // Only APP13 segments are read into memory; every other segment is skipped.
                if (marker == MarkerApp13)
                {
                    app13Length = remaining;
                    break;
                }

                await reader.SkipAsync(remaining).ConfigureAwait(false);
                if (marker != MarkerSos)
                {
                    break;
                }

                scanned = true;
                // The marker that ends the entropy-coded data starts the next segment.
                marker = await reader.NextMarkerAfterEntropyCodedDataAsync().ConfigureAwait(false);
                // A file whose scan runs to the end without an EOI is accepted with the payloads
                // found so far.
                if (marker < 0)
                {
                    return payloads;
                }
            }
            if (app13Length < 0)
            {
                continue;
            }

            var payload = new byte[app13Length];
            await reader.ReadExactlyAsync(payload).ConfigureAwait(false);
            // APP13 segments without the Photoshop header are read and dropped.
            if (payload.AsSpan().StartsWith(JpegWrittenSegments.PhotoshopApp13Header))
            {
                // The check comes after the read so the walk stays in step with the segments even
                // though the segment is refused.
                if (scanned)
                {
                    throw new InvalidDataException("JPEG: a Photoshop APP13 segment follows the scan, where the IPTC it may hold is neither read nor rewritten.");
                }
                payloads.Add(payload);
            }
        }
    }

    /// <summary>
    /// Reads the file in blocks, so what is examined is never a copy of it.
    /// </summary>
    private sealed class SegmentReader : IDisposable
    {
        private readonly Stream stream;
        private readonly CancellationToken ct;
        private int start;
        private int end;
        /// <summary>
        /// The rented array may be longer than BlockSize; only the first BlockSize bytes are ever
        /// filled.
        /// </summary>
        private readonly byte[] buffer = ArrayPool<byte>.Shared.Rent(BlockSize);

        public SegmentReader(Stream stream, CancellationToken ct)
        {
            this.stream = stream;
            this.ct = ct;
            // Every walk starts at the file's beginning whatever the caller has already read, so
            // the stream must be seekable.
            stream.Position = 0;
        }

        public void Dispose()
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        public async ValueTask<int> ReadByteAsync()
        {
            if (start == end && !await FillAsync().ConfigureAwait(false))
            {
                return -1;
            }
            return buffer[start++];
        }

        public async ValueTask ReadExactlyAsync(byte[] destination)
        {
            var copied = 0;
            while (copied < destination.Length)
            {
                if (start == end && !await FillAsync().ConfigureAwait(false))
                {
                    throw new EndOfStreamException();
                }
                var taken = Math.Min(end - start, destination.Length - copied);
                buffer.AsSpan(start, taken).CopyTo(destination.AsSpan(copied));
                start += taken;
                copied += taken;
            }
        }

        public async ValueTask SkipAsync(int count)
        {
            while (count > 0)
            {
                if (start == end && !await FillAsync().ConfigureAwait(false))
                {
                    throw new InvalidDataException("JPEG: a segment runs past the end of the file.");
                }
                var taken = Math.Min(end - start, count);
                start += taken;
                count -= taken;
            }
        }

        /// <summary>
        /// The marker that ends the entropy-coded data, or <c>-1</c> at the end of the file.
        /// </summary>
        public async ValueTask<int> NextMarkerAfterEntropyCodedDataAsync()
        {
            var afterPrefix = false;
            while (true)
            {
                if (start == end && !await FillAsync().ConfigureAwait(false))
                {
                    return -1;
                }
                if (!afterPrefix)
                {
                    // Outside a marker prefix the search jumps over whole runs of coded data at
                    // once instead of reading byte by byte.
                    var index = buffer.AsSpan(start, end - start).IndexOf(MarkerPrefix);
                    if (index < 0)
                    {
                        start = end;
                        continue;
                    }
                    start += index + 1;
                    afterPrefix = true;
                    continue;
                }
                var marker = buffer[start++];
                // Repeated 0xFF bytes are fill; the marker code is the first byte after them that
                // is not 0xFF.
                if (marker == MarkerPrefix)
                {
                    continue;
                }
                afterPrefix = false;
                // 0xFF00 is a stuffed data byte and RSTn markers sit inside the scan, so neither
                // ends the entropy-coded data.
                if (marker == 0 || marker is >= MarkerRst0 and <= MarkerRst7)
                {
                    continue;
                }
                return marker;
            }
        }

        private async ValueTask<bool> FillAsync()
        {
            ct.ThrowIfCancellationRequested();
            // Filling always starts over at the buffer's front, so it must only be called once the
            // buffer is used up.
            start = 0;
            end = await stream.ReadAsync(buffer.AsMemory(0, BlockSize), ct).ConfigureAwait(false);
            return end > 0;
        }
    }
}
