using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace SytaRio.Astro.Fits;

/// <summary>
/// Reads the headers of a FITS file: whole blocks of cards, parsed into header-data units.
/// </summary>
public static class FitsHeaderReader
{
    /// <summary>A FITS block. Every header and every data unit pads out to a whole number of these.</summary>
    public const int BlockSize = 2880;

    /// <summary>One card. 36 of them fit in a block.</summary>
    public const int CardSize = 80;

    /// <summary>Cards per header block.</summary>
    public const int CardsPerBlock = BlockSize / CardSize;

    /// <summary>Keyword field width. Cards with a short keyword carry trailing spaces here.</summary>
    private const int KeywordFieldLength = 8;

    /// <summary>Single-byte ASCII. FITS headers are ASCII; any other byte is preserved, not rejected.</summary>
    private static readonly Encoding CardEncoding = Encoding.Latin1;

    /// <summary>The BITPIX values the standard defines.</summary>
    private static readonly int[] SupportedBitPix = [8, 16, 32, 64, -32, -64];

    /// <summary>
    /// Rounds a byte count up to the next multiple of <see cref="BlockSize"/>. A data unit, and
    /// every header that starts a new block, really does occupy the padded length.
    /// </summary>
    public static long PadToBlock(long length)
    {
        // Zero and negative lengths pad to zero. Example: 2881 bytes pad to 5760, and 2880 stays
        // 2880.
        if (length <= 0) return 0;
        var remainder = length % BlockSize;
        return remainder == 0 ? length : length + (BlockSize - remainder);
    }

    /// <summary>Reads a FITS file from disk.</summary>
    public static FitsFile Read(string path, FitsReadLimits? limits = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Sharing read-write and delete lets the file be read while another process holds it open;
        // the buffer spans four blocks, 11520 bytes.
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
            bufferSize: BlockSize * 4, FileOptions.SequentialScan);
        return Read(stream, limits, ct);
    }

    /// <summary>
    /// Reads a FITS file. Only the block headers are read; no data unit is ever loaded, so a
    /// hostile <c>NAXIS1*NAXIS2*NAXIS3</c> cannot turn into an allocation.
    /// </summary>
    public static FitsFile Read(Stream stream, FitsReadLimits? limits = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // The reader jumps between headers with Length and Position, so a forward-only stream
        // cannot be read.
        if (!stream.CanSeek)
            throw new ArgumentException("The FITS reader needs a seekable stream.", nameof(stream));

        limits ??= FitsReadLimits.Default;

        var streamLength = stream.Length;
        // Anything under one block cannot hold a header.
        if (streamLength < BlockSize)
            throw new FitsFormatException(
                $"Not a FITS file: {streamLength} bytes is shorter than one {BlockSize}-byte block.");

        var hdus = new List<FitsHdu>();
        var offset = 0L;
        var block = new byte[BlockSize];

        // Reading stops at a trailing partial block or once MaxHduCount units have been read;
        // anything after that is ignored, not rejected.
        while (offset + BlockSize <= streamLength && hdus.Count < limits.MaxHduCount)
        {
            ct.ThrowIfCancellationRequested();

            var headerOffset = offset;
            var header = ReadHeader(stream, ref offset, streamLength, block, limits, hdus.Count, ct);

            // ReadHeader returns no cards only when the first block of this header is blank.
            if (header.Cards.Count == 0)
            {
                // A block of spaces and nothing else: trailing padding. Nothing follows it.
                break;
            }

            var hdu = BuildHdu(header, hdus.Count, headerOffset, offset, streamLength, limits);
            hdus.Add(hdu);
            // Jumps over the data unit without reading it; the next header starts after the padded
            // data.
            offset = hdu.DataOffset + hdu.PaddedDataLength;
        }

        if (hdus.Count == 0)
            throw new FitsFormatException("Not a FITS file: no header-data unit was found.");

        return new FitsFile(hdus, streamLength);
    }

    /// <summary>
    /// Reads one header: whole 2880-byte blocks of 36 eighty-byte cards, up to and including the
    /// block that carries <c>END</c>. <paramref name="offset"/> ends up on the first block of the
    /// data unit. Returns an empty header when it meets a block that is only padding.
    /// </summary>
    private static FitsHeader ReadHeader(Stream stream, ref long offset, long streamLength,
        byte[] block, FitsReadLimits limits, int hduIndex, CancellationToken ct)
    {
        var cards = new List<FitsCard>(CardsPerBlock);
        var blocksRead = 0;
        var ended = false;

        while (!ended)
        {
            ct.ThrowIfCancellationRequested();

            if (blocksRead >= limits.MaxHeaderBlocks)
                throw new FitsFormatException(
                    $"HDU {hduIndex}: no END card within {limits.MaxHeaderBlocks} header blocks " +
                    $"({limits.MaxHeaderBlocks * CardsPerBlock} cards). The header is malformed.");

            if (offset + BlockSize > streamLength)
                throw new FitsTruncatedException(
                    $"HDU {hduIndex}: the file ends inside the header (offset {offset}, length {streamLength}).");

            // Position is set from offset for each block rather than relying on where the last
            // read left the stream.
            stream.Position = offset;
            stream.ReadExactly(block, 0, BlockSize);
            offset += BlockSize;
            blocksRead++;

            var onlySpaces = true;
            for (var card = 0; card < CardsPerBlock; card++)
            {
                // The index counts only kept cards, so it runs on across blocks and never counts
                // END.
                var parsed = ParseCard(CardEncoding.GetString(block, card * CardSize, CardSize), cards.Count);
                // Cards after END in the same block are not parsed; offset already points past
                // this block, so the data unit starts on the next block boundary.
                if (parsed.Kind == FitsCardKind.End)
                {
                    ended = true;
                    onlySpaces = false;
                    break;
                }

                if (parsed.Kind != FitsCardKind.Blank)
                    onlySpaces = false;

                cards.Add(parsed);
            }

            // Only a wholly blank first block counts as padding. A blank block inside a header
            // whose END is still to come is kept as blank cards.
            if (onlySpaces && blocksRead == 1)
                return new FitsHeader([]);
        }

        return new FitsHeader(cards);
    }

    /// <summary>Parses one 80-character card.</summary>
    internal static FitsCard ParseCard(string raw, int index)
    {
        // A card shorter than the keyword field is padded first, so taking the first eight
        // characters never runs past its end.
        var keyword = (raw.Length >= KeywordFieldLength ? raw[..KeywordFieldLength] : raw.PadRight(KeywordFieldLength))
            .TrimEnd();

        if (keyword.Length == 0)
        {
            var rest = raw.Length > KeywordFieldLength ? raw[KeywordFieldLength..].TrimEnd() : string.Empty;
            return new FitsCard
            {
                Raw = raw, Keyword = string.Empty,
                Comment = rest.Length == 0 ? null : rest,
                Kind = rest.Length == 0 ? FitsCardKind.Blank : FitsCardKind.Commentary, Index = index
            };
        }

        // Keywords match ordinally, so a lowercase end is not taken as the end of the header.
        if (string.Equals(keyword, "END", StringComparison.Ordinal))
            return new FitsCard { Raw = raw, Keyword = "END", Kind = FitsCardKind.End, Index = index };

        // COMMENT and HISTORY are tested before the '=' check below, so they stay commentary even
        // when an '=' follows the keyword.
        if (string.Equals(keyword, "COMMENT", StringComparison.Ordinal)
         || string.Equals(keyword, "HISTORY", StringComparison.Ordinal))
        {
            var rest = raw.Length > KeywordFieldLength ? raw[KeywordFieldLength..].TrimEnd() : string.Empty;
            return new FitsCard
            {
                Raw = raw, Keyword = keyword,
                Comment = rest.Length == 0 ? null : rest,
                Kind = FitsCardKind.Commentary, Index = index
            };
        }

        if (string.Equals(keyword, "CONTINUE", StringComparison.Ordinal))
        {
            // The field is taken from the ninth character whether or not an '=' is there; leading
            // spaces are dropped when the value is split.
            var rest = raw.Length > KeywordFieldLength ? raw[KeywordFieldLength..] : string.Empty;
            SplitValueAndComment(rest, out var value, out var comment);
            return new FitsCard
            {
                Raw = raw, Keyword = "CONTINUE", RawValue = value, Comment = comment,
                Kind = FitsCardKind.Continue, Index = index
            };
        }

        // HIERARCH: the long keyword runs up to the first '=' after column 8.
        if (string.Equals(keyword, "HIERARCH", StringComparison.Ordinal))
        {
            var equals = raw.IndexOf('=', KeywordFieldLength);
            if (equals < 0)
            {
                var rest = raw[KeywordFieldLength..].TrimEnd();
                return new FitsCard
                {
                    Raw = raw, Keyword = "HIERARCH",
                    Comment = rest.Length == 0 ? null : rest,
                    Kind = FitsCardKind.Commentary, Index = index
                };
            }

            // Example: "HIERARCH ESO DET CHIP = 5 / id" yields keyword ESO DET CHIP, value 5 and
            // comment id.
            var longKeyword = raw[KeywordFieldLength..equals].Trim();
            SplitValueAndComment(raw[(equals + 1)..], out var hierarchValue, out var hierarchComment);
            return new FitsCard
            {
                Raw = raw, Keyword = longKeyword, RawValue = hierarchValue, Comment = hierarchComment,
                Kind = FitsCardKind.Value, Index = index, IsHierarch = true
            };
        }

        // No '=' at column 8 means a commentary card, whatever the eight characters spell.
        if (raw.Length <= KeywordFieldLength || raw[KeywordFieldLength] != '=')
        {
            var rest = raw.Length > KeywordFieldLength ? raw[KeywordFieldLength..].TrimEnd() : string.Empty;
            return new FitsCard
            {
                Raw = raw, Keyword = keyword,
                Comment = rest.Length == 0 ? null : rest,
                Kind = FitsCardKind.Commentary, Index = index
            };
        }

        SplitValueAndComment(raw[(KeywordFieldLength + 1)..], out var cardValue, out var cardComment);
        return new FitsCard
        {
            Raw = raw, Keyword = keyword, RawValue = cardValue, Comment = cardComment,
            Kind = FitsCardKind.Value, Index = index
        };
    }

    /// <summary>
    /// Splits a value field at the comment slash. A <c>/</c> inside a string value is part of
    /// the value, so the scan steps over quoted text first.
    /// </summary>
    internal static void SplitValueAndComment(string field, out string value, out string? comment)
    {
        var start = 0;
        while (start < field.Length && field[start] == ' ') start++;

        if (start >= field.Length)
        {
            value = string.Empty;
            comment = null;
            return;
        }

        var separator = start;
        if (field[start] == '\'') // quoted string value: find its closing quote first
        {
            var i = start + 1;
            while (i < field.Length)
            {
                if (field[i] == '\'')
                {
                    if (i + 1 < field.Length && field[i + 1] == '\'') { i += 2; continue; } // '' escape
                    i++;
                    break;
                }

                i++;
            }

            separator = i;
        }

        // When the closing quote is missing, separator equals the field length, IndexOf finds
        // nothing and the rest of the field is the value. Example: "'a/b' / note" gives the value
        // 'a/b', quotes kept, and the comment note.
        var slash = field.IndexOf('/', separator);
        if (slash < 0)
        {
            value = field[start..].TrimEnd();
            comment = null;
            return;
        }

        value = field[start..slash].TrimEnd();
        var rest = field[(slash + 1)..].Trim();
        comment = rest.Length == 0 ? null : rest;
    }

    /// <summary>Turns a header's cards into the HDU type: which array it carries and where.</summary>
    private static FitsHdu BuildHdu(FitsHeader header, int index, long headerOffset,
        long dataOffset, long streamLength, FitsReadLimits limits)
    {
        var firstKeyword = header.Cards.Count > 0 ? header.Cards[0].Keyword : string.Empty;

        string? xtension = null;
        if (index == 0)
        {
            // Only the primary header is checked for SIMPLE, and case-insensitively, unlike the
            // ordinal matching in ParseCard. Only the keyword is checked, not its value.
            if (!string.Equals(firstKeyword, "SIMPLE", StringComparison.OrdinalIgnoreCase))
                throw new FitsFormatException(
                    $"Not a FITS file: the first card is '{firstKeyword}', not SIMPLE.");
        }
        else
        {
            if (!header.TryGetString("XTENSION", out xtension))
                throw new FitsFormatException(
                    $"HDU {index}: an extension header must begin with XTENSION.");

            xtension = xtension.Trim();
        }

        // Tile compression and random groups are refused before BITPIX and NAXIS are read, so such
        // files report unsupported rather than a format error.
        if (header.TryGetBoolean("ZIMAGE", out var compressed) && compressed)
            throw new FitsUnsupportedException("ZIMAGE", $"HDU {index}: tile-compressed FITS (ZIMAGE) is not supported.");

        if (header.TryGetBoolean("GROUPS", out var groups) && groups)
            throw new FitsUnsupportedException("GROUPS", $"HDU {index}: random-groups FITS is not supported.");

        if (!header.TryGetInt32("BITPIX", out var bitPix))
            throw new FitsFormatException($"HDU {index}: BITPIX is missing or not an integer.");

        if (Array.IndexOf(SupportedBitPix, bitPix) < 0)
            throw new FitsUnsupportedException($"BITPIX={bitPix}",
                $"HDU {index}: BITPIX {bitPix} is not one of 8, 16, 32, 64, -32, -64.");

        if (!header.TryGetInt32("NAXIS", out var naxis))
            throw new FitsFormatException($"HDU {index}: NAXIS is missing or not an integer.");

        if (naxis < 0 || naxis > limits.MaxAxisCount)
            throw new FitsFormatException($"HDU {index}: NAXIS {naxis} is outside 0..{limits.MaxAxisCount}.");

        var axes = new long[naxis];
        var product = 1L;
        for (var i = 1; i <= naxis; i++)
        {
            var key = "NAXIS" + i.ToString(CultureInfo.InvariantCulture);
            if (!header.TryGetInt64(key, out var length))
                throw new FitsFormatException($"HDU {index}: {key} is missing or not an integer.");

            if (length < 0 || length > limits.MaxAxisLength)
                throw new FitsFormatException(
                    $"HDU {index}: {key} = {length} is outside 0..{limits.MaxAxisLength}.");

            axes[i - 1] = length;
            product = checked(product * Math.Max(length, 0));
        }

        // NAXIS = 0 is a header with no data unit at all.
        var dataLength = 0L;
        // A zero-length axis makes product 0, so such an HDU, like NAXIS 0, has no data bytes and
        // PCOUNT and GCOUNT are not read.
        if (naxis > 0 && product > 0)
        {
            var pcount = header.GetInt64OrDefault("PCOUNT", 0L);
            var gcount = header.GetInt64OrDefault("GCOUNT", 1L);
            if (pcount < 0 || gcount < 1)
                throw new FitsFormatException($"HDU {index}: PCOUNT {pcount} / GCOUNT {gcount} are not valid.");

            // Example: BITPIX -32, NAXIS1 = NAXIS2 = 2048, PCOUNT 0 and GCOUNT 1 give 4 x 1 x
            // 4194304 = 16777216 bytes. |BITPIX|/8 is exact for every BITPIX accepted above.
            try
            {
                // Std 4.4.1.1: |BITPIX|/8 x GCOUNT x (PCOUNT + NAXIS1 x ... x NAXISm)
                dataLength = checked(Math.Abs(bitPix) / 8 * gcount * (pcount + product));
            }
            catch (OverflowException overflow)
            {
                throw new FitsFormatException($"HDU {index}: the declared data unit size overflows Int64.", overflow);
            }
        }

        if (dataLength > limits.MaxDataLength)
            throw new FitsFormatException(
                $"HDU {index}: the declared data unit is {dataLength} bytes, over the {limits.MaxDataLength}-byte limit.");

        // Only the declared bytes must fit in the file; the padding after them may be missing
        // without an error.
        if (dataOffset + dataLength > streamLength)
            throw new FitsTruncatedException(
                $"HDU {index}: declares {dataLength} data bytes at offset {dataOffset}, " +
                $"but the file is only {streamLength} bytes.");

        return new FitsHdu(index, header, headerOffset, dataOffset, dataLength, bitPix, axes, xtension);
    }
}

/// <summary>The verdict of looking at an HDU as an image.</summary>
public readonly record struct FitsImageVerdict(FitsImageSupport Support, string Reason)
{
    /// <summary>An HDU the reader can turn into pixels.</summary>
    public static FitsImageVerdict Ok { get; } = new(FitsImageSupport.Supported, string.Empty);

    /// <summary>True when a pixel plane can be read out.</summary>
    public bool IsSupported => Support == FitsImageSupport.Supported;
}

/// <summary>
/// Reads the pixels of a FITS image: the sample formats and the stored-to-physical conversion of
/// the FITS standard, inspecting before it reads and streaming a row at a time.
/// </summary>
public static class FitsPixelReader
{
    /// <summary>The most image planes an HDU may carry and still count as an image.</summary>
    public const int MaxPlanes = 3;

    /// <summary>Can the reader turn this HDU into pixels, and if not, why.</summary>
    public static FitsImageVerdict Inspect(FitsHdu? hdu, long streamLength,
        FitsReadLimits? limits = null)
    {
        limits ??= FitsReadLimits.Default;

        if (hdu is null)
            return new FitsImageVerdict(FitsImageSupport.NoImage, "The file carries no image array.");

        if (!IsKnownBitPix(hdu.BitPix))
            return new FitsImageVerdict(FitsImageSupport.UnsupportedBitPix,
                $"BITPIX {hdu.BitPix} is not a FITS sample format.");

        if (hdu.AxisCount < 2)
            return new FitsImageVerdict(FitsImageSupport.UnsupportedLayout,
                $"NAXIS is {hdu.AxisCount}; an image needs at least two axes.");

        if (hdu.Width < 1 || hdu.Height < 1 || hdu.Width > limits.MaxAxisLength || hdu.Height > limits.MaxAxisLength)
            return new FitsImageVerdict(FitsImageSupport.InvalidDimensions,
                $"NAXIS1 x NAXIS2 is {hdu.Width} x {hdu.Height}, which is not a readable image size.");

        var planes = PlaneCountOf(hdu);
        if (planes < 1)
            return new FitsImageVerdict(FitsImageSupport.UnsupportedLayout,
                $"The axes [{string.Join('x', hdu.Axes)}] are a data cube rather than a set of image planes.");

        long needed;
        try
        {
            // Example: a 4096 x 4096 single plane at 2 bytes per sample needs 33554432 bytes.
            needed = checked(hdu.Width * hdu.Height * planes * hdu.BytesPerSample);
        }
        catch (OverflowException)
        {
            return new FitsImageVerdict(FitsImageSupport.InvalidDimensions,
                $"The axes [{string.Join('x', hdu.Axes)}] describe more samples than can be counted.");
        }

        if (needed > limits.MaxDataLength)
            return new FitsImageVerdict(FitsImageSupport.InvalidDimensions,
                $"The image would need {needed} bytes, past the reader's ceiling.");

        // A stream length of zero, passed for a non-seekable stream, skips this end-of-file check.
        if (streamLength > 0 && hdu.DataOffset + needed > streamLength)
            return new FitsImageVerdict(FitsImageSupport.TruncatedPayload,
                $"The image needs {needed} bytes from offset {hdu.DataOffset}, past the end of a {streamLength}-byte file.");

        // DataLength includes PCOUNT and GCOUNT, so it may exceed needed; only a shortfall is
        // refused.
        if (hdu.DataLength < needed)
            return new FitsImageVerdict(FitsImageSupport.TruncatedPayload,
                $"The header declares {hdu.DataLength} bytes of data but the axes need {needed}.");

        return FitsImageVerdict.Ok;
    }

    /// <summary>
    /// The number of image planes an HDU carries: the product of NAXIS3..NAXISm. Zero when the
    /// HDU has fewer than two axes, a zero-length axis among the planes, or more than
    /// <see cref="MaxPlanes"/> planes.
    /// </summary>
    public static int PlaneCountOf(FitsHdu hdu)
    {
        ArgumentNullException.ThrowIfNull(hdu);

        if (hdu.AxisCount < 2)
            return 0;

        long count = 1;
        // NAXIS 2 skips the loop and yields one plane. Example: NAXIS3 = 3 gives 3 planes; NAXIS3
        // = 2 with NAXIS4 = 2 gives 4, over MaxPlanes, so the result is 0.
        for (var axis = 2; axis < hdu.AxisCount; axis++)
        {
            var length = hdu.Axes[axis];
            if (length < 1)
                return 0;

            count *= length;

            // More planes than that is a data cube, not an image.
            if (count > MaxPlanes)
                return 0;
        }

        return (int)count;
    }

    /// <summary>Reads one plane of an HDU's image, top-down, into a float plane.</summary>
    public static Imaging.FloatPlane ReadPlane(Stream stream, FitsHdu hdu, int plane = 0,
        FitsReadLimits? limits = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(hdu);

        var verdict = Inspect(hdu, stream.CanSeek ? stream.Length : 0, limits);
        if (!verdict.IsSupported)
            throw new FitsFormatException(verdict.Reason);

        var width = (int)hdu.Width;
        var height = (int)hdu.Height;
        var plane32 = Imaging.FloatPlane.Allocate(width, height);

        ReadRows(stream, hdu, plane, 0, height, plane32.Data, limits, ct);

        return plane32;
    }

    /// <summary>
    /// Reads a window of rows of one plane straight into <paramref name="destination"/> in
    /// top-down order, so no caller ever holds the whole image. Each row is one stream read and
    /// one <see cref="BinaryPrimitives"/> sweep over a pooled scratch block.
    /// </summary>
    public static void ReadRows(Stream stream, FitsHdu hdu, int plane, int firstRow, int rowCount,
        Span<float> destination, FitsReadLimits? limits = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(hdu);
        ArgumentOutOfRangeException.ThrowIfNegative(firstRow);
        ArgumentOutOfRangeException.ThrowIfNegative(rowCount);
        ArgumentOutOfRangeException.ThrowIfNegative(plane);

        var verdict = Inspect(hdu, stream.CanSeek ? stream.Length : 0, limits);
        if (!verdict.IsSupported)
            throw new FitsFormatException(verdict.Reason);

        var width = (int)hdu.Width;
        var height = (int)hdu.Height;
        var planes = PlaneCountOf(hdu);
        // Inspect has passed, so planes is between 1 and MaxPlanes here.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(plane, planes);

        if (rowCount == 0)
            return;

        if (firstRow + rowCount > height)
            throw new ArgumentOutOfRangeException(nameof(rowCount),
                $"Rows {firstRow}..{firstRow + rowCount - 1} are outside a {height}-row image.");

        var wanted = (long)rowCount * width;
        if (destination.Length < wanted)
            throw new ArgumentException(
                $"{rowCount} rows of {width} samples need {wanted} floats, the destination holds {destination.Length}.",
                nameof(destination));

        var bytesPerSample = hdu.BytesPerSample;
        var rowBytes = (long)width * bytesPerSample;
        var planeBytes = rowBytes * height;
        var comp = height - (firstRow + rowCount);        // stored rows below the window
        // Callers number rows top-down but FITS stores them bottom-up, so the window begins comp
        // stored rows into the plane. Example: height 100, firstRow 10, rowCount 5 gives comp 85;
        // stored rows 85..89 are read, and stored row 89 becomes destination row 0, the caller's
        // row 10.
        var absoluteStart = hdu.DataOffset
                          + plane * planeBytes
                          + comp * rowBytes;

        // A non-seekable stream passes Inspect without its end-of-file check and is refused here,
        // before any sample is read.
        if (!stream.CanSeek)
            throw new NotSupportedException("Reading FITS pixels needs a seekable stream.");

        stream.Seek(absoluteStart, SeekOrigin.Begin);

        // The pool may hand back a larger array; only the first rowBytes bytes are read into and
        // converted.
        var block = ArrayPool<byte>.Shared.Rent((int)rowBytes);
        try
        {
            for (var r = 0; r < rowCount; r++)
            {
                ct.ThrowIfCancellationRequested();

                stream.ReadExactly(block, 0, (int)rowBytes);
                var reversed = rowCount - 1 - r;   // FITS stores the bottom row first
                // The first row read is the lowest of the window and lands in the last destination
                // row. Example: with rowCount 5, r = 0 fills the slice starting at 4 * width.
                Convert(block.AsSpan(0, (int)rowBytes), destination.Slice(reversed * width, width), hdu);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(block);
        }
    }

    /// <summary>The one place stored samples become physical ones: <c>BZERO + BSCALE * stored</c>.</summary>
    private static void Convert(ReadOnlySpan<byte> source, Span<float> destination, FitsHdu hdu)
    {
        var scale = hdu.BScale;
        var zero = hdu.BZero;

        // With BSCALE=1 and BZERO=0 samples pass through unchanged. Identity is exact, not almost.
        var identity = scale == 1.0 && zero == 0.0;

        var blank = hdu.Blank;

        switch (hdu.BitPix)
        {
            case 8:
            {
                // BITPIX 8 samples are unsigned bytes, so stored runs 0..255 before scaling.
                for (var i = 0; i < destination.Length; i++)
                    destination[i] = Scale(source[i], blank, identity, scale, zero);
                break;
            }

            case 16:
            {
                for (var i = 0; i < destination.Length; i++)
                {
                    var stored = BinaryPrimitives.ReadInt16BigEndian(source.Slice(i * 2, 2));
                    destination[i] = Scale(stored, blank, identity, scale, zero);
                }

                break;
            }

            case 32:
            {
                for (var i = 0; i < destination.Length; i++)
                {
                    var stored = BinaryPrimitives.ReadInt32BigEndian(source.Slice(i * 4, 4));
                    destination[i] = Scale(stored, blank, identity, scale, zero);
                }

                break;
            }

            case 64:
            {
                for (var i = 0; i < destination.Length; i++)
                {
                    var stored = BinaryPrimitives.ReadInt64BigEndian(source.Slice(i * 8, 8));
                    destination[i] = Scale(stored, blank, identity, scale, zero);
                }

                break;
            }

            case -32:
            {
                for (var i = 0; i < destination.Length; i++)
                {
                    var stored = BinaryPrimitives.ReadSingleBigEndian(source.Slice(i * 4, 4));

                    // Floating-point data has no BLANK; non-finite samples pass through unscaled.
                    destination[i] = identity || !float.IsFinite(stored)
                        ? stored
                        : (float)(zero + scale * stored);
                }

                break;
            }

            case -64:
            {
                for (var i = 0; i < destination.Length; i++)
                {
                    var stored = BinaryPrimitives.ReadDoubleBigEndian(source.Slice(i * 8, 8));
                    destination[i] = identity || !double.IsFinite(stored)
                        ? (float)stored
                        : (float)(zero + scale * stored);
                }

                break;
            }

            default:
                throw new FitsFormatException($"BITPIX {hdu.BitPix} is not a FITS sample format.");
        }
    }

    /// <summary>Maps one stored sample to NaN-for-blank or the scaled value. Identity stays exact.</summary>
    private static float Scale(long stored, long? blank, bool identity, double scale, double zero)
    {
        // BLANK is compared with the raw stored integer, so BZERO and BSCALE never affect which
        // samples become NaN.
        if (blank.HasValue && stored == blank.Value)
            return float.NaN;

        // Example: BITPIX 16 with BZERO 32768 and BSCALE 1 maps stored -32768 to 0 and stored
        // 32767 to 65535.
        return identity ? stored : (float)(zero + scale * stored);
    }

    /// <summary>True for the six sample formats of FITS.</summary>
    private static bool IsKnownBitPix(int bitPix) =>
        bitPix is 8 or 16 or 32 or 64 or -32 or -64;
}
