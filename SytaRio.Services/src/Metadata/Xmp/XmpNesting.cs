using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace SytaRio.Services.Metadata.Xmp;

/// <summary>
/// Reads an XMP packet's own declared encoding rather than assuming UTF-8.
///
/// The encoding is followed: UTF-8, UTF-16 and UTF-32 by byte order mark, then an undeclared body
/// as UTF-8, and otherwise the encoding the packet names. A packet the encoding cannot read is
/// refused rather than read with characters lost.
///
/// The same bytes are then read at a depth, so their nesting is guarded: a packet nesting elements
/// deeper than <see cref="MaxDepth"/> is refused whole rather than partly applied.
/// </summary>
public static class XmpNesting
{
    /// <summary>
    /// The deepest an XMP packet's elements are accepted nesting, an element included.
    /// </summary>
    public const int MaxDepth = 100;

    /// <summary>
    /// Whether the packet nests elements deeper than <see cref="MaxDepth"/>.
    /// </summary>
    public static bool Exceeds(byte[] packet)
    {
        ArgumentNullException.ThrowIfNull(packet);
        // The stream is read-only over the caller's array, so measuring never alters the packet.
        return Exceeds(settings => XmlReader.Create(new MemoryStream(packet, writable: false), settings));
    }

    /// <summary>
    /// Parses a packet's own XMP in the encoding its declaration names.
    /// </summary>
    /// <param name="options">The options the document is loaded with.</param>
    /// <exception cref="InvalidDataException">The packet nests elements deeper than
    /// <see cref="MaxDepth"/>, or carries bytes its declared encoding cannot read.</exception>
    public static XDocument LoadEmbedded(byte[] packet, LoadOptions options = LoadOptions.None)
    {
        ArgumentNullException.ThrowIfNull(packet);
        // Trailing NUL and 0x0F characters are dropped, since the XML reader would reject them
        // after the root element.
        string text = Decode(packet).TrimEnd('\0', '\x0F');
        // Depth is measured on the decoded text before any tree is built. A packet that fails to
        // parse passes this check and then throws from the load below.
        if (Exceeds(settings => XmlReader.Create(new StringReader(text), settings)))
        {
            throw TooDeep();
        }
        using XmlReader reader = XmlReader.Create(new StringReader(text), CreateSettings());
        return XDocument.Load(reader, options);
    }

    /// <summary>
    /// The packet's characters under the encoding the packet says it was written in.
    ///
    /// A byte order mark leads, or the first four bytes of a packet opened with "&lt;" in UTF-16 or
    /// UTF-32; a packet with neither is read as UTF-8, and one that is not valid UTF-8 is tried under
    /// the encoding its declaration states before being refused. Each reading throws rather than
    /// substituting a character it cannot read.
    /// </summary>
    private static string Decode(byte[] packet)
    {
        // A decoder that substitutes rather than throws is what turns a wrong reading into a silent
        // question mark.
        try
        {
            if (packet is [0xEF, 0xBB, 0xBF, ..])
            {
                return new UTF8Encoding(false, true).GetString(packet, 3, packet.Length - 3);
            }
            // The UTF-32 little-endian mark starts with the same two bytes as the UTF-16 one. It
            // has to be tested first, or a UTF-32 packet would be read as UTF-16.
            if (packet is [0xFF, 0xFE, 0x00, 0x00, ..])
            {
                return new UTF32Encoding(false, false, throwOnInvalidCharacters: true).GetString(packet, 4, packet.Length - 4);
            }
            if (packet is [0x00, 0x00, 0xFE, 0xFF, ..])
            {
                return new UTF32Encoding(true, false, throwOnInvalidCharacters: true).GetString(packet, 4, packet.Length - 4);
            }
            if (packet is [0xFF, 0xFE, ..])
            {
                return new UnicodeEncoding(false, false, throwOnInvalidBytes: true).GetString(packet, 2, packet.Length - 2);
            }
            if (packet is [0xFE, 0xFF, ..])
            {
                return new UnicodeEncoding(true, false, throwOnInvalidBytes: true).GetString(packet, 2, packet.Length - 2);
            }
            // Without a byte order mark XML still says how to read these, from the first four bytes
            // alone: a NUL among them is the body decoded four bytes at a time, or two at a time.
            if (packet is [0x00, 0x00, 0x00, 0x3C, ..])
            {
                // No mark is skipped here, so the leading "<" stays part of the text.
                return new UTF32Encoding(true, false, throwOnInvalidCharacters: true).GetString(packet);
            }
            if (packet is [0x3C, 0x00, 0x00, 0x00, ..])
            {
                return new UTF32Encoding(false, false, throwOnInvalidCharacters: true).GetString(packet);
            }
            if (packet is [0x00, 0x3C, 0x00, 0x3F, ..])
            {
                return new UnicodeEncoding(true, false, throwOnInvalidBytes: true).GetString(packet);
            }
            if (packet is [0x3C, 0x00, 0x3F, 0x00, ..])
            {
                return new UnicodeEncoding(false, false, throwOnInvalidBytes: true).GetString(packet);
            }
        }
        catch (DecoderFallbackException cause)
        {
            throw new InvalidDataException("The XMP packet is not valid in the encoding its byte order mark names.", cause);
        }
        try
        {
            // A failed UTF-8 reading is not an error yet; the packet may still be valid in the
            // encoding its declaration names.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(packet);
        }
        catch (DecoderFallbackException)
        {
        }

        string? declared = DeclaredEncodingName(packet);
        if (declared is not null)
        {
            try
            {
                // A declared encoding that cannot read the bytes throws DecoderFallbackException,
                // which derives from ArgumentException, so it also ends at the refusal below.
                return Encoding.GetEncoding(declared, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetString(packet);
            }
            catch (Exception cause) when (cause is ArgumentException or NotSupportedException)
            {
                // A name the runtime has no encoding for is the same as none stated at all.
            }
        }
        throw new InvalidDataException("The XMP packet is not UTF-8 and does not name an encoding its bytes are valid in, so it was not read rather than read with characters lost.");
    }

    /// <summary>
    /// The encoding the packet's own XML declaration names in its first bytes, or null where it names
    /// none.
    ///
    /// The declaration has to be ASCII-legible itself to be found at all, but an encoding it names
    /// need not be UTF-8, as with <c>encoding="ISO-8859-1"</c>.
    /// </summary>
    private static string? DeclaredEncodingName(byte[] packet)
    {
        Match declaration = Regex.Match(
            Encoding.ASCII.GetString(packet, 0, Math.Min(packet.Length, 200)),
            "^\\s*<\\?xml\\s[^>]*?encoding\\s*=\\s*[\"']([A-Za-z][A-Za-z0-9._-]*)[\"']");
        return declaration.Success ? declaration.Groups[1].Value : null;
    }

    /// <summary>
    /// DTDs are parsed, but with no resolver nothing outside the packet is fetched. Entity
    /// expansion is capped at 10,000,000 characters.
    /// </summary>
    private static XmlReaderSettings CreateSettings() => new()
    {
        DtdProcessing = DtdProcessing.Parse,
        MaxCharactersFromEntities = 10_000_000L,
        XmlResolver = null,
    };

    private static bool Exceeds(Func<XmlReaderSettings, XmlReader> open)
    {
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Parse,
            MaxCharactersFromEntities = 10_000_000L,
            XmlResolver = null,
        };
        try
        {
            using XmlReader reader = open(settings);
            // The reader stops at the first element that is too deep, so the rest of a large
            // packet is never read.
            while (reader.Read())
            {
                // XmlReader counts the root as depth 0. Depth 100 is therefore the 101st level,
                // matching the tree measure where the root counts as 1.
                if (reader.NodeType == XmlNodeType.Element && reader.Depth >= MaxDepth)
                {
                    return true;
                }
            }
        }
        catch (XmlException)
        {
            // A packet that does not parse cannot nest any deeper than its reader kept doing.
        }
        return false;
    }

    /// <summary>
    /// Whether the document nests elements deeper than <see cref="MaxDepth"/> — the same measure
    /// <see cref="Exceeds(byte[])"/> applies to packet bytes, made over a tree the caller already
    /// holds.
    /// </summary>
    public static bool Exceeds(XDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        XElement? root = document.Root;
        if (root is null)
        {
            return false;
        }
        // An explicit stack instead of recursion, so a very deep tree cannot exhaust the call
        // stack while being measured.
        var pending = new System.Collections.Generic.Stack<(XElement Element, int Depth)>();
        pending.Push((root, 1));
        while (pending.Count > 0)
        {
            var (element, depth) = pending.Pop();
            if (depth > MaxDepth)
            {
                return true;
            }
            foreach (XElement child in element.Elements())
            {
                pending.Push((child, depth + 1));
            }
        }
        return false;
    }

    /// <summary>
    /// Refuses a document that is not to be written into the file.
    /// </summary>
    /// <param name="document">The document about to be serialised into the file.</param>
    /// <exception cref="InvalidDataException">The document declares a document type, or nests
    /// elements deeper than <see cref="MaxDepth"/>.</exception>
    public static void RefuseToWrite(XDocument document)
    {
        // The document type is checked before depth; either one leaves the metadata unwritten.
        if (document.DocumentType is not null)
        {
            throw new InvalidDataException("The XMP packet carries a document type declaration, which this application does not edit; the metadata was not changed.");
        }
        if (Exceeds(document))
        {
            throw new InvalidDataException("The edited XMP packet would nest elements deeper than this application reads; the metadata was not changed.");
        }
    }

    public static void Refuse(byte[] packet)
    {
        if (Exceeds(packet))
        {
            throw TooDeep();
        }
    }

    private static InvalidDataException TooDeep() => new(
        "The XMP packet nests elements deeper than this application reads; it is treated as a packet that does not parse.");
}
