using System.IO;
using System.Linq;
using System.Text;

namespace SytaRio.Services.Metadata.Iptc;

/// <summary>
/// The IIM record - the binary datasets of IPTC Photo Metadata.
/// </summary>
public static class IimRecord
{
    private const byte Marker = 0x1C;

    /// <summary>
    /// Throws when the record's datasets cannot be walked.
    /// </summary>
    /// <exception cref="InvalidDataException">The datasets break down.</exception>
    public static void RequireReadable(ReadOnlySpan<byte> iim, string format)
    {
        Walk(iim, format);
    }

    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Whether the bytes are valid UTF-8.
    /// </summary>
    private static bool IsUtf8(byte[] value)
    {
        try
        {
            // Only the exception matters; the count is discarded.
            _ = StrictUtf8.GetCharCount(value);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>Dataset 1:90, the record's character set.</summary>
    private static ReadOnlySpan<byte> Utf8Declaration => [0x1B, 0x25, 0x47];

    private static byte[]? Declaration(
        ReadOnlySpan<byte> iim,
        List<(byte Record, byte Dataset, int Offset, int Length)> walked)
    {
        foreach (var (record, dataset, offset, length) in walked)
        {
            if (record == 1 && dataset == 90)
            {
                return iim.Slice(offset, length).ToArray();
            }
        }
        return null;
    }

    /// <summary>
    /// The record-2 datasets other than those edited, in order, as values.
    /// </summary>
    private static List<(byte Number, byte[] Value)> Unedited(
        ReadOnlySpan<byte> iim,
        List<(byte Record, byte Dataset, int Offset, int Length)> walked,
        IReadOnlySet<byte> edited)
    {
        var datasets = new List<(byte Number, byte[] Value)>();
        foreach (var (record, dataset, offset, length) in walked)
        {
            if (record == 2 && dataset != 0 && !edited.Contains(dataset))
            {
                datasets.Add((dataset, iim.Slice(offset, length).ToArray()));
            }
        }
        return datasets;
    }

    /// <summary>
    /// Throws when rewriting the record <paramref name="before"/> as <paramref name="after"/> would
    /// lose or change a dataset that was not edited.
    /// </summary>
    public static void RequireRewritable(ReadOnlySpan<byte> before, ReadOnlySpan<byte> after, IReadOnlySet<byte> edited, string format)
    {
        var walked = Walk(before, format);
        // The rewrite carries record 2 and the datasets 1:000 and 1:090; an empty record-2 dataset
        // or any other dataset is refused.
        foreach (var (record, dataset, _, length) in walked)
        {
            if (record == 2 && length == 0)
            {
                throw new InvalidDataException($"{format}: the IPTC record holds dataset 2:{dataset:D3} empty, which this writer does not carry, so the IPTC was not rewritten; nothing was written.");
            }
            // Record 1 is limited to 1:000 and 1:090 because Splice takes record 1 from the
            // serialized record, which would drop any other record-1 dataset.
            if (!(record == 2 || record == 1 && (dataset == 0 || dataset == 90)))
            {
                throw new InvalidDataException($"{format}: the IPTC record holds dataset {record}:{dataset:D3}, which this writer does not carry, so the IPTC was not rewritten; nothing was written.");
            }
        }
        var serialized = Walk(after, format);
        // A record that declares a character set other than UTF-8 may only be rewritten with the
        // same declaration, since the values not edited are read under it.
        var declaration = Declaration(before, walked);
        // A rewrite that declares nothing becomes an empty array, which never matches a
        // declaration the old record had.
        var declaresUtf8 = Declaration(after, serialized) ?? [];
        // A record already declared UTF-8 may be rewritten under any declaration; any other
        // declaration must be carried over exactly.
        if (declaration is not null && !declaration.SequenceEqual(Utf8Declaration) && !declaration.SequenceEqual(declaresUtf8))
        {
            throw new InvalidDataException($$"""
                {{format}}: the IPTC record declares a character set other than UTF-8 (1:090), and this writer would declare another: the values not edited would read differently, so the IPTC was not rewritten; nothing was written.
                """);
        }
        var unedited = Unedited(before, walked, edited);
        var rewrittenUnedited = Unedited(after, serialized, edited);
        // A record that declared nothing and is now declared UTF-8 must not hold unedited text that
        // is neither ASCII nor UTF-8.
        if (declaration is null && declaresUtf8.SequenceEqual(Utf8Declaration))
        {
            foreach (var (number, value) in unedited)
            {
                // 2:125 and 2:200 to 2:202 hold binary data, not text.
                if (number is not (<= 202 and >= 200 or 125) && !Ascii.IsValid(value) && !IsUtf8(value))
                {
                    throw new InvalidDataException($"{format}: the IPTC dataset 2:{number:D3} was not edited and is not UTF-8, and this writer would declare the record UTF-8, so the IPTC was not rewritten; nothing was written.");
                }
            }
        }
        // Datasets are compared by position, so a reorder is caught as well as a changed value;
        // both lists leave out 2:000.
        for (var i = 0; i < Math.Max(unedited.Count, rewrittenUnedited.Count); i++)
        {
            if (i >= unedited.Count ||
                i >= rewrittenUnedited.Count ||
                unedited[i].Number != rewrittenUnedited[i].Number ||
                !unedited[i].Value.AsSpan().SequenceEqual(rewrittenUnedited[i].Value))
            {
                // The numbers differ too when a dataset is dropped or added.
                var number = i < unedited.Count ? unedited[i].Number : rewrittenUnedited[i].Number;
                throw new InvalidDataException($"{format}: the IPTC dataset 2:{number:D3} was not edited, and this writer would not write it back as it is - its value or its place among the others - so the IPTC was not rewritten; nothing was written.");
            }
        }
    }

    /// <summary>
    /// Rebuilds a record for an IPTC block that is being rewritten.
    /// </summary>
    /// <remarks>
    /// Only record 1 and the edited datasets are taken from <paramref name="serialized"/>: every
    /// other record-2 dataset is copied byte for byte from <paramref name="before"/>, in its place
    /// among the others. The result is empty when it holds no record-2 dataset other than 2:000.
    /// </remarks>
    public static byte[] Splice(
        ReadOnlySpan<byte> before,
        ReadOnlySpan<byte> serialized,
        IReadOnlySet<byte> edited,
        string format)
    {
        var oldIim = before.ToArray();
        var fresh = serialized.ToArray();
        var oldWalked = Walk(oldIim, format);
        var freshWalked = Walk(fresh, format);

        using var output = new MemoryStream(oldIim.Length + fresh.Length);
        // Record 1 comes from the serialized record, ahead of record 2.
        foreach (var (record, _, offset, length) in freshWalked.Where(dataset => dataset.Record == 1))
        {
            // Offsets point at the value, so five bytes back is the 0x1C marker and header; the
            // whole dataset is copied.
            output.Write(fresh, offset - 5, length + 5);
        }
        // When the serialized record declares no character set, the old declaration is kept if it
        // declares UTF-8.
        if (!freshWalked.Any(dataset => dataset.Record == 1 && dataset.Dataset == 90))
        {
            var declared = oldWalked.FirstOrDefault(dataset => dataset.Record == 1 && dataset.Dataset == 90);
            // A default tuple has length 0, so this also covers the case where the old record has
            // no declaration.
            if (declared.Length > 0 && oldIim.AsSpan(declared.Offset, declared.Length).SequenceEqual(Utf8Declaration))
            {
                output.Write(oldIim, declared.Offset - 5, declared.Length + 5);
            }
        }

        var oldDatasets = oldWalked.Where(dataset => dataset.Record == 2).ToList();
        var oldValues = new HashSet<byte>(oldDatasets.Select(dataset => dataset.Dataset));
        var newValues = freshWalked.Where(dataset => dataset.Record == 2 && edited.Contains(dataset.Dataset)).ToList();
        // Edited datasets new to the record wait in number order and are slotted in before the
        // first old dataset with a higher number.
        var pending = new Queue<byte>(
            newValues.Select(dataset => dataset.Dataset)
                .Where(number => !oldValues.Contains(number))
                .Distinct()
                .Order());
        var done = new HashSet<byte>();
        var written = 0;

        void WriteNew(byte number)
        {
            foreach (var (_, _, offset, length) in newValues.Where(value => value.Dataset == number))
            {
                output.Write(fresh, offset - 5, length + 5);
                written++;
            }
        }

        // Dataset 2:000, the record version, comes first; it is taken from the serialized record
        // when the old record has none.
        if (!oldValues.Contains(0))
        {
            var version = freshWalked.FirstOrDefault(dataset => dataset.Record == 2 && dataset.Dataset == 0);
            if (version.Length > 0)
            {
                output.Write(fresh, version.Offset - 5, version.Length + 5);
            }
        }

        foreach (var (_, dataset, offset, length) in oldDatasets)
        {
            if (dataset != 0)
            {
                // 2:000 never triggers the pending queue, so the version stays ahead of everything
                // else.
                while (pending.Count > 0 && pending.Peek() < dataset)
                {
                    WriteNew(pending.Dequeue());
                }
            }
            if (edited.Contains(dataset) && dataset != 0)
            {
                // An edited dataset that occurs more than once is replaced by all its new values,
                // written once in its first place.
                if (done.Add(dataset))
                {
                    WriteNew(dataset);
                }
                continue;
            }
            output.Write(oldIim, offset - 5, length + 5);
            if (dataset != 0)
            {
                written++;
            }
        }
        while (pending.Count > 0)
        {
            WriteNew(pending.Dequeue());
        }

        // Only record-2 datasets other than 2:000 count, so a record left with just record 1 and a
        // version becomes empty.
        return written == 0 ? [] : output.ToArray();
    }

    private static List<(byte Record, byte Dataset, int Offset, int Length)> Walk(ReadOnlySpan<byte> iim, string format)
    {
        var datasets = new List<(byte Record, byte Dataset, int Offset, int Length)>();
        var offset = 0;
        // Trailing zero padding is tolerated - some carriers pad the block out - and ends the walk.
        while (offset < iim.Length)
        {
            if (iim[offset] == 0)
            {
                // Zeroes are only allowed to the end; a later non-zero byte means the zeroes were
                // not padding.
                if (iim.Slice(offset).IndexOfAnyExcept((byte)0) >= 0)
                {
                    throw new InvalidDataException($"{format}: the IPTC record has bytes after zero padding that are not datasets.");
                }
                break;
            }
            if (iim[offset] != Marker)
            {
                throw new InvalidDataException($"{format}: the IPTC record has a dataset at offset {offset} without its 0x1C marker.");
            }
            if (iim.Length - offset < 5)
            {
                throw new InvalidDataException($"{format}: the IPTC record ends inside a dataset header.");
            }
            var record = iim[offset + 1];
            var dataset = iim[offset + 2];
            var length = (iim[offset + 3] << 8) | iim[offset + 4];
            // IIM records run from 1 to 9.
            if (record is 0 or > 9)
            {
                throw new InvalidDataException($"{format}: the IPTC record has a dataset in record {record}, which the format does not have.");
            }
            // The top bit marks an extended length, whose real size follows in further bytes this
            // walk does not read.
            if ((length & 0x8000) != 0)
            {
                throw new InvalidDataException($"{format}: the IPTC record has dataset {record}:{dataset:D3} with an extended length, which this application does not read.");
            }
            if (offset + 5 + length > iim.Length)
            {
                throw new InvalidDataException($"{format}: the IPTC record's dataset {record}:{dataset:D3} runs past its end.");
            }
            datasets.Add((record, dataset, offset + 5, length));
            offset += 5 + length;
        }
        return datasets;
    }
}
