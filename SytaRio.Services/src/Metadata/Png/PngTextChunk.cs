using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace SytaRio.Services.Metadata.Png;

/// <summary>Reads the payloads a text chunk may carry and builds the chunks that are written.</summary>
public static class PngTextChunk
{
    /// <summary>The keyword XMP is written under.</summary>
    public const string XmpKeyword = "XML:com.adobe.xmp";

    /// <summary>The keyword the IPTC-NAA payload is written under.</summary>
    public const string IptcKeyword = "Raw profile type iptc";

    /// <summary>The profile name inside that raw profile.</summary>
    public const string IptcProfileName = "IPTC profile";

    /// <summary>The keyword of a raw profile holding XMP.</summary>
    public const string LegacyXmpKeyword = "Raw profile type xmp";

    /// <summary>The keyword of a raw profile holding Photoshop image resources.</summary>
    public const string PhotoshopKeyword = "Raw profile type 8bim";

    /// <summary>
    ///   The payload of a text chunk, with the keyword and its compression removed.
    /// </summary>
    /// <param name="type">One of the three text chunk types.</param>
    /// <param name="data">The chunk's payload, keyword and terminator included.</param>
    /// <param name="maxBytes">What a chunk may decompress to; past this is not metadata.</param>
    /// <remarks>
    ///   A <c>zTXt</c> payload inflates and an <c>iTXt</c> payload sometimes does; both are
    ///   bounded by <paramref name="maxBytes"/> while being read, so a small chunk cannot be
    ///   made to allocate without limit by what it decompresses to.
    /// </remarks>
    public static byte[] ReadText(string type, byte[] data, int maxBytes)
    {
        // The keyword ends at the first zero byte. As in Read, an empty keyword or one longer than
        // 79 characters is refused.
        int nul = Array.IndexOf(data, (byte)0);

        if (nul is < 1 or > PngStructure.MaxKeywordLength)
        {
            throw new InvalidDataException($"PNG: a {type} chunk without a keyword.");
        }

        ReadOnlySpan<byte> tail = data.AsSpan(nul + 1);

        switch (type)
        {
            case PngStructure.Text:
                // tEXt is uncompressed: the text is everything after the terminator, bounded only
                // by maxBytes.
                return Bounded(tail.ToArray(), maxBytes, type);

            case PngStructure.CompressedText:
                // Only deflate has ever been defined, which is what the zero says.
                if (tail.Length < 1 || tail[0] != 0)
                {
                    throw new InvalidDataException("PNG: a zTXt chunk with a compression method the format does not have.");
                }

                // A zlib stream, the form ZLibStream reads, follows the method byte.
                return Inflate(tail[1..].ToArray(), maxBytes, type);

            case PngStructure.InternationalText:
            {
                // keyword NUL flag method language NUL keyword' NUL text
                if (tail.Length < 2)
                {
                    throw new InvalidDataException("PNG: an iTXt chunk cut short.");
                }

                byte flag = tail[0];
                byte method = tail[1];

                // Flag 0 means uncompressed text and flag 1 means zlib-compressed text. The method
                // must be 0 either way.
                if (flag > 1 || method != 0)
                {
                    throw new InvalidDataException("PNG: an iTXt chunk with a compression flag or method the format does not have.");
                }

                tail = tail[2..];

                // The language tag and the translated keyword are stepped over.
                int languageEnd = tail.IndexOf((byte)0);

                if (languageEnd < 0)
                {
                    throw new InvalidDataException("PNG: an iTXt chunk whose language tag does not end.");
                }

                ReadOnlySpan<byte> keyword = tail[(languageEnd + 1)..];
                int keywordEnd = keyword.IndexOf((byte)0);

                if (keywordEnd < 0)
                {
                    throw new InvalidDataException("PNG: an iTXt chunk whose translated keyword does not end.");
                }

                // Whatever follows the translated keyword's terminator, which may be empty.
                byte[] text = tail[(languageEnd + 1 + keywordEnd + 1)..].ToArray();

                return flag == 1
                    ? Inflate(text, maxBytes, type)
                    : Bounded(text, maxBytes, type);
            }

            default:
                throw new ArgumentException($"{type} is not a text chunk.", nameof(type));
        }
    }

    /// <summary>The payload of an <c>iTXt</c> chunk holding <paramref name="utf8Text"/> under <paramref name="keyword"/>.</summary>
    public static byte[] BuildInternationalText(string keyword, byte[] utf8Text)
    {
        byte[] key = Encoding.Latin1.GetBytes(keyword);
        // The array holds the keyword, its terminator, the flag and method, the two empty strings'
        // terminators, and the text. A 17-character keyword with 100 text bytes gives 17 + 5 + 100
        // = 122 bytes.
        var result = new byte[key.Length + 1 + 2 + 1 + 1 + utf8Text.Length];

        // The five bytes between the keyword and the text are never written. A new array is
        // zero-filled, which is exactly what they must be.
        key.CopyTo(result, 0);

        // The keyword's terminator, an uncompressed flag and method, an empty language
        // tag and an empty translated keyword are all zero bytes.
        utf8Text.CopyTo(result, result.Length - utf8Text.Length);

        return result;
    }

    /// <summary>The payload of a <c>zTXt</c> chunk holding <paramref name="latin1Text"/> under <paramref name="keyword"/>.</summary>
    public static byte[] BuildCompressedText(string keyword, byte[] latin1Text)
    {
        using var payload = new MemoryStream();

        payload.Write(Encoding.Latin1.GetBytes(keyword));
        payload.WriteByte(0);
        // The keyword's terminator, then compression method 0.
        payload.WriteByte(0);

        // The zlib stream must be disposed before ToArray so that its final block and checksum
        // reach the payload. leaveOpen keeps the MemoryStream usable after that.
        using (var deflate = new ZLibStream(payload, CompressionLevel.Optimal, leaveOpen: true))
        {
            deflate.Write(latin1Text);
        }

        return payload.ToArray();
    }

    /// <summary>
    ///   The bytes inside a raw profile.
    /// </summary>
    /// <remarks>
    ///   <para>
    ///     A raw profile is a name line, a line holding the number of bytes, and those
    ///     bytes written as hexadecimal digits. Line breaks ahead of the name line are
    ///     skipped, and the length line is trimmed before it is read as a number.
    ///   </para>
    ///   <para>
    ///     Whitespace between the digits is skipped; anything else that is not a
    ///     hexadecimal digit, an odd digit left over, or a count that differs from the
    ///     declared length refuses the profile.
    ///   </para>
    /// </remarks>
    public static byte[] DecodeRawProfile(byte[] text, int maxBytes)
    {
        int start = 0;

        // Line breaks ahead of the profile name.
        while (start < text.Length && text[start] is (byte)'\n' or (byte)'\r')
        {
            start++;
        }

        // The name line's content is not checked, only that it ends.
        int first = Array.IndexOf(text, (byte)'\n', start);

        if (first < 0)
        {
            throw new InvalidDataException("PNG: a raw profile without its name line.");
        }

        start = first + 1;

        int second = Array.IndexOf(text, (byte)'\n', start);

        if (second < 0)
        {
            throw new InvalidDataException("PNG: a raw profile without its length line.");
        }

        // The number may be padded with spaces.
        string digits = Encoding.ASCII.GetString(text, start, second - start).Trim();

        // At most ten digits keeps the value within a long, and the maxBytes check below then
        // keeps the allocation within an int. Digits only means declared is never negative.
        if (digits.Length is > 10 or 0
            || !digits.All(char.IsAsciiDigit)
            || !long.TryParse(digits, out long declared))
        {
            throw new InvalidDataException("PNG: a raw profile whose length is not a number.");
        }

        if (declared > maxBytes)
        {
            throw new InvalidDataException($"PNG: a raw profile declares {declared} bytes, more than metadata.");
        }

        // A declared length of zero is accepted as long as no digits follow.
        var result = new byte[declared];
        int written = 0;
        // Holds the high nibble while its partner is awaited, and is -1 when nothing is pending.
        int pending = -1;

        for (int i = second + 1; i < text.Length; i++)
        {
            byte c = text[i];

            // Line breaks and spaces between the digits.
            if (c is (byte)'\n' or (byte)'\r' or (byte)' ' or (byte)'\t')
            {
                continue;
            }

            int value = HexValue(c);

            if (value < 0)
            {
                throw new InvalidDataException("PNG: a raw profile with a character that is not a hexadecimal digit.");
            }

            if (pending < 0)
            {
                pending = value;
                continue;
            }

            // Checked before storing, so surplus digits are refused instead of being written past
            // the array.
            if (written == declared)
            {
                throw new InvalidDataException("PNG: a raw profile holds more bytes than it declares.");
            }

            // For example, the digits '1' then 'c' give 0x1C.
            result[written++] = (byte)((pending << 4) | value);
            pending = -1;
        }

        // A profile declaring 12 bytes needs exactly 24 digits. With 23, a nibble is left pending
        // and the profile is refused.
        if (pending >= 0 || written != declared)
        {
            throw new InvalidDataException($"PNG: a raw profile declares {declared} bytes and holds {written}.");
        }

        return result;
    }

    private static int HexValue(byte c) => c switch
    {
        >= (byte)'0' and <= (byte)'9' => c - (byte)'0',
        >= (byte)'a' and <= (byte)'f' => c - (byte)'a' + 10,
        >= (byte)'A' and <= (byte)'F' => c - (byte)'A' + 10,
        _ => -1,
    };

    private static byte[] Bounded(byte[] text, int maxBytes, string type)
    {
        if (text.Length > maxBytes)
        {
            throw new InvalidDataException($"PNG: a {type} chunk holds more text than metadata.");
        }

        return text;
    }

    private static byte[] Inflate(byte[] compressed, int maxBytes, string type)
    {
        try
        {
            using var inflate = new ZLibStream(new MemoryStream(compressed, writable: false), CompressionMode.Decompress);
            using var output = new MemoryStream();

            var buffer = new byte[81920];
            int read;

            while ((read = inflate.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Checked before writing, so the output never grows past maxBytes, however small
                // the compressed input is.
                if (output.Length + read > maxBytes)
                {
                    throw new InvalidDataException($"PNG: a {type} chunk expands to more text than metadata.");
                }

                output.Write(buffer, 0, read);
            }

            return output.ToArray();
        }
        catch (Exception exception) when (exception is not InvalidDataException)
        {
            // ZLibStream's own format errors, which mean the same thing a chunk's do.
            throw new InvalidDataException($"PNG: a {type} chunk whose compressed text cannot be inflated.", exception);
        }
    }

    /// <summary>
    ///   A raw profile as <see cref="DecodeRawProfile"/> reads it: a line break, the name line,
    ///   the length padded to eight places, and the bytes as lowercase hexadecimal digits, 72 a
    ///   line. The result is Latin-1 text for <see cref="BuildCompressedText"/>.
    /// </summary>
    public static byte[] EncodeRawProfile(string name, byte[] bytes)
    {
        var text = new StringBuilder(name.Length + 16 + bytes.Length * 2 + bytes.Length / 36 + 2);
        text.Append('\n').Append(name).Append('\n').Append(bytes.Length.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(8)).Append('\n');
        for (int i = 0; i < bytes.Length; i++)
        {
            text.Append(bytes[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            if ((i + 1) % 36 == 0)
            {
                text.Append('\n');
            }
        }

        text.Append('\n');
        return Encoding.ASCII.GetBytes(text.ToString());
    }

    /// <summary>The keywords of raw profiles holding Exif.</summary>
    public static readonly IReadOnlyList<string> LegacyExifKeywords =
    [
        "Raw profile type exif",
        "Raw profile type APP1",
    ];
}
