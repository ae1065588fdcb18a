using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace SytaRio.Services.Metadata.Xmp;

/// <summary>
/// Folds the <c>rdf:Description</c> elements of an XMP packet's <c>rdf:RDF</c> into the first one,
/// so readers that look at the first Description see every property the packet holds. Where two
/// Descriptions state the same property, the first one's value stays.
/// </summary>
public static class XmpPacketNormalizer
{
    private static readonly XNamespace RdfNamespace = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";

    /// <summary>
    /// The packet with its Descriptions folded together, or the same array when there was nothing
    /// to fold or the packet does not parse.
    /// </summary>
    public static byte[] Normalize(byte[] packet)
    {
        ArgumentNullException.ThrowIfNull(packet);
        XDocument document;
        try
        {
            document = XmpNesting.LoadEmbedded(packet, LoadOptions.PreserveWhitespace);
        }
        catch (Exception ex) when (ex is XmlException or InvalidDataException or DecoderFallbackException)
        {
            return packet;
        }

        if (!MergeDescriptions(document))
        {
            return packet;
        }

        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            OmitXmlDeclaration = true,
        };
        using var output = new MemoryStream();
        using (var writer = XmlWriter.Create(output, settings))
        {
            document.Save(writer);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Moves the attributes and properties of every further Description of each <c>rdf:RDF</c>
    /// into its first Description and removes the emptied ones. Returns whether anything moved.
    /// </summary>
    public static bool MergeDescriptions(XDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var changed = false;
        foreach (var rdf in document.Descendants(RdfNamespace + "RDF").ToList())
        {
            var descriptions = rdf.Elements(RdfNamespace + "Description").ToList();
            if (descriptions.Count < 2)
            {
                continue;
            }

            var first = descriptions[0];
            foreach (var other in descriptions.Skip(1))
            {
                foreach (var attribute in other.Attributes())
                {
                    if (attribute.Name == RdfNamespace + "about")
                    {
                        continue;
                    }

                    if (first.Attribute(attribute.Name) is null && !HasProperty(first, attribute.Name))
                    {
                        first.Add(new XAttribute(attribute));
                    }
                }

                foreach (var property in other.Elements().ToList())
                {
                    if (first.Element(property.Name) is null && first.Attribute(property.Name) is null)
                    {
                        first.Add(new XElement(property));
                    }
                }

                other.Remove();
                changed = true;
            }
        }

        return changed;
    }

    private static bool HasProperty(XElement description, XName name) =>
        !name.NamespaceName.Equals(XNamespace.Xmlns.NamespaceName, StringComparison.Ordinal)
        && description.Element(name) is not null;
}
