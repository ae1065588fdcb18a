using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using SytaRio.Astro.Imaging;

namespace SytaRio.Astro.Fits;

/// <summary>
/// Writes a FloatPlane as a single-image FITS file: one primary HDU, BITPIX -32 (IEEE float
/// big-endian), NAXIS 2. This is the small, dependency-free subset of FITS the processing steps
/// need; it is not a general FITS writer.
/// </summary>
public static class FitsWriter
{
    private const int BlockSize = 2880;
    private const int CardSize = 80;
    public const int FloatBitpix = -32;

    /// <param name="keywords">Extra header cards. Value is null for a commentary/blank card.</param>
    /// <param name="history">FITS HISTORY cards; there may be any number of them.</param>
    public static void Write(
        Stream stream,
        FloatPlane plane,
        IReadOnlyList<(string Keyword, string? Value, string? Comment)>? keywords = null,
        IReadOnlyList<string>? history = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(plane);

        // The FITS standard requires these five cards first and in this order. Capacity 36 is one
        // 2880-byte block of 80-byte cards.
        var cards = new List<string>(capacity: 36)
        {
            Card("SIMPLE", "T", "conforms to FITS standard"),
            Card("BITPIX", FloatBitpix.ToString(CultureInfo.InvariantCulture), "IEEE single precision"),
            Card("NAXIS", "2", "two-dimensional image"),
            Card("NAXIS1", plane.Width.ToString(CultureInfo.InvariantCulture), "columns"),
            Card("NAXIS2", plane.Height.ToString(CultureInfo.InvariantCulture), "rows"),
        };

        if (keywords is not null)
        {
            foreach (var (keywordName, value, comment) in keywords)
            {
                ct.ThrowIfCancellationRequested();
                cards.Add(Card(keywordName, value, comment));
            }
        }

        if (history is not null)
        {
            foreach (var entry in history)
            {
                ct.ThrowIfCancellationRequested();
                cards.AddRange(HistoryCards(entry));
            }
        }

        // END must be the last card. Nothing after it is read as header.
        cards.Add("END".PadRight(CardSize));
        WriteHeader(stream, cards);
        WriteSamples(stream, plane, ct);
    }

    private static void WriteHeader(Stream stream, List<string> cards)
    {
        var block = new byte[BlockSize];
        var offset = 0;
        foreach (var card in cards)
        {
            // Every card is exactly 80 characters, as Fit and the END padding guarantee, so each
            // card fills one 80-byte slot.
            Encoding.ASCII.GetBytes(card, 0, CardSize, block, offset);
            offset += CardSize;
            if (offset == BlockSize)
            {
                stream.Write(block, 0, BlockSize);
                offset = 0;
            }
        }
        if (offset > 0)
        {
            // The reused buffer still holds the previous block's bytes, so the tail is blanked
            // with spaces to finish the header block.
            Array.Fill(block, (byte)' ', offset, BlockSize - offset);
            stream.Write(block, 0, BlockSize);
        }
    }

    private static void WriteSamples(Stream stream, FloatPlane plane, CancellationToken ct)
    {
        // FITS stores rows bottom-to-top: the first data row is the bottom row of the image.
        var rowBytes = plane.Width * 4;
        var bytes = new byte[rowBytes];
        long written = 0;
        for (var y = plane.Height - 1; y >= 0; y--)
        {
            ct.ThrowIfCancellationRequested();
            var row = plane.Row(y);
            for (var x = 0; x < row.Length; x++)
            {
                BinaryPrimitives.WriteSingleBigEndian(bytes.AsSpan(x * 4, 4), row[x]);
            }
            stream.Write(bytes, 0, rowBytes);
            written += rowBytes;
        }
        // Data must also fill whole blocks, padded with zeros. For example, 100 x 100 floats is
        // 40000 bytes, and 40000 % 2880 = 2560, so 320 zero bytes follow.
        var remainder = (int)(written % BlockSize);
        if (remainder == 0) return;
        stream.Write(new byte[BlockSize - remainder], 0, BlockSize - remainder);
    }

    private static string Card(string keyword, string? value, string? comment)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyword);
        var key = keyword.Trim().ToUpperInvariant();
        // Keywords longer than eight characters are cut, so two long names can end up as the same
        // keyword.
        if (key.Length > 8) key = key[..8];

        if (value is null)
        {
            return Fit($"{key,-8}  {comment}");
        }

        var formatted = NeedsQuoting(value) ? Quote(value) : value;
        // The value is right-aligned in 20 characters so it ends in column 30, the fixed-format
        // value position.
        var body = $"{key,-8}= {formatted,20}";
        if (!string.IsNullOrWhiteSpace(comment)) body += " / " + comment;
        return Fit(body);
    }

    /// <summary>
    /// Only T, F and text that parses as a number go unquoted. Everything else becomes a quoted
    /// string.
    /// </summary>
    private static bool NeedsQuoting(string value) =>
        value is not ("T" or "F") && !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);

    private static string Quote(string value)
    {
        // FITS quoted strings double any apostrophe and are padded to at least eight characters.
        var escaped = value.Replace("'", "''", StringComparison.Ordinal);
        if (escaped.Length < 8) escaped = escaped.PadRight(8);
        return "'" + escaped + "'";
    }

    private static IEnumerable<string> HistoryCards(string entry)
    {
        // HISTORY has no value indicator, so a long entry has to be wrapped across several cards.
        var text = (entry ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
        // A null or empty entry writes no card at all.
        if (text.Length == 0) yield break;
        // Each card carries 71 characters after the eight-character "HISTORY " prefix. For
        // example, a 150-character entry gives cards of 71, 71 and 8 characters.
        for (var offset = 0; offset < text.Length; offset += CardSize - 9)
        {
            var take = Math.Min(CardSize - 9, text.Length - offset);
            yield return Fit("HISTORY " + text.Substring(offset, take));
        }
    }

    /// <summary>
    /// Longer cards are cut at 80 characters without warning, which drops the end of a long value
    /// or comment.
    /// </summary>
    private static string Fit(string card) => card.Length < CardSize ? card.PadRight(CardSize) : card[..CardSize];
}
